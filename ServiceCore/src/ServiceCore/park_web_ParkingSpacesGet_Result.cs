/*
 * Row returned by park_web_ParkingSpacesGet, holding three nullable int counts.
 */
namespace ServiceCore
{
    using System;
    
    public class park_web_ParkingSpacesGet_Result
    {
        public Nullable<int> PlaceQuan { get; set; }
        public Nullable<int> ClientActiveQuan { get; set; }
        public Nullable<int> ClientInQuan { get; set; }
    }
}
