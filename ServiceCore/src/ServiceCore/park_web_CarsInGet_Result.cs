/*
 * Row returned by park_web_CarsInGet, with a nullable state-change time and a stopping time in
 * minutes.
 */
namespace ServiceCore
{
    using System;

    public class park_web_CarsInGet_Result
    {
        public int id { get; set; }
        public Nullable<System.DateTime> LastStateInDateChanged { get; set; }
        public string FIO { get; set; }
        public string GosNo { get; set; }
        public Nullable<int> StoppingTimeMin { get; set; }
    }
}
