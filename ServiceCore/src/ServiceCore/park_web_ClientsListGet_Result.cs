/*
 * Row returned by park_web_ClientsListGet. AllowAccess arrives as bool? although
 * park_web_ClientAdd and park_web_ClientUpd send it as int?, and IsRfidExists is an int.
 */
namespace ServiceCore
{
    using System;
    
    public class park_web_ClientsListGet_Result
    {
        public int ID { get; set; }
        public string FIO { get; set; }
        public string FirmName { get; set; }
        public int IsRfidExists { get; set; }
        public string Phone { get; set; }
        public string Model { get; set; }
        public string GosNo { get; set; }
        public Nullable<bool> AllowAccess { get; set; }
        public string RFIDCar { get; set; }
        public string RFIDClient { get; set; }
    }
}
