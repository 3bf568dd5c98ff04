/*
 * Row returned by park_web_ClientActivityGet, with a required creation time and an int StateInOut.
 */
namespace ServiceCore
{
    using System;

    public class park_web_ClientActivityGet_Result
    {
        public int id { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string FIO { get; set; }
        public string GosNo { get; set; }
        public int StateInOut { get; set; }
    }
}
