/*
 * Row returned by park_web_CarsOutGet: id, change time, FIO and GosNo.
 */
namespace ServiceCore
{
    using System;

    public class park_web_CarsOutGet_Result
    {
        public int id { get; set; }
        public Nullable<System.DateTime> DateChanged { get; set; }
        public string FIO { get; set; }
        public string GosNo { get; set; }
    }
}
