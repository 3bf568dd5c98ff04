/*
 * Byte codes for the reader's command set and for the status flag that a tag operation reports. In
 * Command, each request is paired with a reply whose code is the request plus one, so a reply can
 * be matched to what was sent by arithmetic alone. Setting commands sit next to their query
 * counterparts. ReadTagErrFlag is separate, and zero means success.
 */
namespace ObbeRen.api
{
    /// <summary>
    /// Backed by byte so each code fits in one byte. The codes skip ranges such as 0x06 to 0x0F,
    /// and casting a byte that matches no member gives an unnamed value instead of throwing.
    /// Example: Single_Tag_Search 0x80 gets reply 0x81.
    /// </summary>
    enum Command : byte
    {
        Get_Hardware_Version_Number = 0x00,
        Get_Hardware_Version_Number_Answer = 0x01,
        Get_Firmware_Version_Number = 0x02,
        Get_Firmware_Version_Number_Response = 0x03,

        Get_Module_Id = 0x04,
        Get_Module_Id_Response = 0x05,

        /// <summary>
        /// Setting commands pair with a query two codes higher: transmit power is set with 0x10 and
        /// read with 0x12, and that query's reply is 0x13.
        /// </summary>
        Set_Transmit_Power = 0x10,
        Set_Transmit_Power_Response = 0x11,

        Get_Current_Device_Transmit_Power = 0x12,
        Obtain_The_Current_Device_Transmit_Power_Response = 0x13,

        Frequency_Hopping_Setting = 0x14,
        Frequency_Hopping_Setting_Response = 0x15,

        Get_The_Current_Fh_Setting_Status_Of_The_Device = 0x16,
        Get_The_Current_Device_Frequency_Hopping_Setting_Status_Response = 0x17,

        Setting_The_Gen2_Parameter = 0x20,
        Set_Gen2_Parameter_Response = 0x21,

        Gets_The_Current_Gen2_Parameter_Settings = 0x22,
        Get_The_Current_Gen2_Parameter_Setting_Response = 0x23,

        Cw_Settings = 0x24,
        Cw_Set_Answer = 0x25,

        Get_Current_Device_Cw_Settings = 0x26,
        Get_Current_Device_Cw_Setting_Response = 0x27,

        Antenna_Setup = 0x28,
        Antenna_Response_Settings = 0x29,

        Get_Current_Device_Antenna_Settings = 0x2A,
        Get_Current_Device_Antenna_Setting_Response = 0x2B,

        Regional_Settings = 0x2C,
        Locale_Response = 0x2D,

        Get_Locale = 0x2E,
        Get_Locale_Response = 0x2F,

        Set_Data_Area_Of_Inventory = 0x30,
        Set_Data_Area_Response_Of_Inventory = 0x31,

        Get_The_Current_Temperature_Of_The_Device = 0x34,
        Get_The_Current_Temperature_Response_Of_The_Device = 0x35,

        Set_Temperature_Protection_Value = 0x38,
        Setting_Temperature_Protection_Value_Response = 0x39,

        Get_Temperature_Protection_Value_Settings = 0x3A,
        Get_Temperature_Protection_Setting_Value_Response = 0x3B,

        Setting_Of_Waiting_Time_For_Continuous_Card_Search = 0x3C,
        Setting_Response_Time_For_Continuous_Card_Search = 0x3D,

        Get_The_Setting_Of_Waiting_Time_For_Continuous_Card_Search = 0x3E,
        Get_The_Response_Of_Setting_The_Waiting_Time_For_Continuous_Card_Search = 0x3F,

        Set_Antenna_Working_Time = 0x4A,
        Set_Antenna_Working_Time_Response = 0x4B,

        Get_Antenna_Working_Time = 0x4C,
        Obtain_Antenna_Working_Time_Response = 0x4D,

        Setting_The_Working_Interval_Of_Multiple_Antennas = 0x4E,
        Setting_Time_Response_Between_Multiple_Antennas = 0x4F,

        Get_The_Working_Interval_Time_Of_Multiple_Antennas = 0x50,
        Obtaining_The_Time_Interval_Response_Of_Multiple_Antennas = 0x51,

        Set_Recommended_Rf_Link_Combination = 0x52,
        Set_Recommended_Rf_Link_Combination_Response = 0x53,

        Get_Recommended_Rf_Link_Combination_Settings = 0x54,
        Get_The_Response_Of_Recommended_Rf_Link_Combination_Setting = 0x55,

        Setting_Fastid_Function = 0x5C,
        Setting_Fastid_Function_Response = 0x5D,

        Get_Fastid_Function_Status = 0x5E,
        Get_Fastid_Function_Status_Response = 0x5F,

        Set_Tagfocus_Function = 0x60,
        Set_Tagfocus_Function_Response = 0x61,

        Get_Tagfocus_Function_Status = 0x62,
        Get_Tagfocus_Function_Status_Response = 0x63,

        Software_Reset = 0x68,
        Software_Reset_Response = 0x69,

        Tag_Search_Filter_Settings = 0x6E,
        Tag_Search_Filter_Set_Response = 0x6F,

        Set_To_Read_Epc_And_Tid_Or_Epc_And_Tid_Mode_At_The_Same_Time = 0x70,
        Set_To_Read_Epc_And_Tid_Or_Epc_And_Tid_Mode_Response_At_The_Same_Time = 0x71,

        Get_And_Read_Epc_And_Tid_Or_Epc_And_Tid_Mode_At_The_Same_Time = 0x72,
        Get_The_Response_Of_Reading_Epc_And_Tid_Or_Epc_And_Tid_Mode_At_The_Same_Time = 0x73,

        Restore_Factory_Settings = 0x74,
        Restore_Factory_Settings_Response = 0x75,

        Single_Tag_Search = 0x80,
        Single_Tag_Search_Response = 0x81,

        Continuous_Tag_Search = 0x82,
        Continuous_Tag_Search_Response = 0x83,

        /// <summary>
        /// Declared out of numeric order, since 0x8C sits after 0x82 but before 0x84. This has no
        /// effect because every member has an explicit value.
        /// </summary>
        Stop_Continuous_Tag_Searching = 0x8C,
        Stop_Continuous_Tag_Search_Response = 0x8D,

        Reading_Data = 0x84,
        Read_Data_Response = 0x85,

        Write_Data = 0x86,
        Answer_Data_Write = 0x87,

        Lock_Tag = 0x88,
        Lock_Tag_Response = 0x89,

        Kill_Tag = 0x8A,
        Kill_Response_Tag = 0x8B,

        /// <summary>
        /// From here the request codes are odd (0x93, 0x95 and on) while the reply is still the
        /// request plus one, so parity cannot tell requests from replies.
        /// </summary>
        Block_Write_Tag = 0x93,
        Block_Write_Tag_Response = 0x94,

        Block_Erase_Tag = 0x95,
        Block_Erase_Tag_Response = 0x96,

        Set_Qt_Command_Parameters = 0x97,
        Set_Qt_Command_Parameter_Response = 0x98,

        Get_Qt_Command_Parameters = 0x99,
        Get_Qt_Command_Parameter_Response = 0x9A,

        Qt_Read_Operation = 0x9B,
        Qt_Read_Response = 0x9C,

        Qt_Write_Operation = 0x9D,
        Qt_Write_Response = 0x9E,

        Block_Permalock_Operation = 0x9F,
        Block_Permalock_Operation_Response = 0xA0,

        Relay_Setup = 0xA1,
        Relay_Setup_Response = 0xA2

    }

    /// <summary>
    /// Status byte of a tag operation. Zero is OK and is also the default, so an unset flag reads
    /// as success.
    /// </summary>
    enum ReadTagErrFlag : byte
    {
        OK = 0x00,
        NoTag = 0x01,
        AcessError = 0x02,
        OperationFailure = 0x03
    }
}
