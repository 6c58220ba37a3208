namespace CANDeviceLibrary
{
    /// <summary>
    /// Codes shared by the app and the module: address extensions (which memory or processor a
    /// PCP command addresses) and the status of the module's feature command bank.
    /// </summary>
    public static class Phaser_Types
    {
        /// <summary>
        /// Address extension: the target of SetMTA, Upload, Download and the program commands.
        /// Main, FPGA, LDPC_* are byte addressed; EEPROM, Template, WiFi_Socket and PCP_Dyno_Command
        /// are addressed in 4-byte words; EXT_VIN_FIRST_EDITION holds the VIN bytes from 0.
        /// </summary>
        public enum ext : byte
        {
            Main = 0,
            FPGA = 1,
            EEPROM = 2,
            LDPC_Lead = 3,
            LDPC_Follower = 4,
            LDPC_Lead_New = 5,
            LDPC_FPGA = 6,
            Template = 7,
            WiFi_Socket = 8,
            PCP_Dyno_Command = 9,
            EXT_VIN_FIRST_EDITION = 10,
            // The two dsPICs of the module, the same targets as the LDPC lead and follower.
            EXT_IXRAVO_DEVICE1 = LDPC_Lead,
            EXT_IXRAVO_DEVICE2 = LDPC_Follower
        }

        /// <summary>
        /// Status register (word 0 of PCP_Dyno_Command) of the feature command bank.
        /// Values from 16 up are errors, described by PCPDevice.InterfaceErrors.
        /// </summary>
        public enum interface_status
        {
            Command_Success = 0,
            Write_Success = 1,
            Read_Complete = 2,
            Read_Cancelled = 3,
            Write_Success_Awaiting_Key_Cycle_Turn_Off = 4,
            Write_Success_Awaiting_Key_Cycle_Turn_On = 5,
            VEHICLE_CTRL = 6,
            Unknown_Command = 16
        }
    }
}
