/*
 * Row returned by park_web_CarsExceedGet: id, FIO and GosNo, with nullable entry and exit times
 * and a duration in minutes.
 */
namespace ServiceCore
{
    using System;

    public class park_web_CarsExceedGet_Result
    {
        public int id { get; set; }
        public string FIO { get; set; }
        public string GosNo { get; set; }
        public Nullable<System.DateTime> DateIn { get; set; }
        public Nullable<System.DateTime> DateOut { get; set; }
        public Nullable<int> DurationTimeMin { get; set; }
    }
}
