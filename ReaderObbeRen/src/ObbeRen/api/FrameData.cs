namespace ObbeRen.api
{
    /// <summary>
    /// One byte: 0x01 closes the relay, 0x00 opens it.
    /// </summary>
    internal struct RelayParams : IFrameData
    {
        private bool on;

        public RelayParams(bool on)
        {
            this.on = on;
        }

        public byte[] ToFrameBytes()
        {
            return new byte[] { (byte)(on ? 0x01 : 0x00) };
        }
    }

    /// <summary>
    /// Save flag (0x01 keeps the value after power-off), then the RfLink value.
    /// </summary>
    internal struct SetRfLinkParams : IFrameData
    {
        private bool save;
        private RfLink rfLink;

        public SetRfLinkParams(bool save, RfLink rfLink)
        {
            this.save = save;
            this.rfLink = rfLink;
        }

        public byte[] ToFrameBytes()
        {
            return new byte[] { (byte)(save ? 0x01 : 0x00), (byte)rfLink };
        }
    }

    /// <summary>
    /// Save flag, the MultiReadMode, then the first user-bank word and the number of user words
    /// read with each tag.
    /// </summary>
    internal struct EpcTidUserReadParams : IFrameData
    {
        private bool save;
        private MultiReadMode mode;
        private byte userStartWordNo;
        private byte userLenWord;

        public EpcTidUserReadParams(bool save, MultiReadMode mode, byte userStartWordNo, byte userLenWord)
        {
            this.save = save;
            this.mode = mode;
            this.userStartWordNo = userStartWordNo;
            this.userLenWord = userLenWord;
        }

        public byte[] ToFrameBytes()
        {
            return new byte[] { (byte)(save ? 0x01 : 0x00), (byte)mode, userStartWordNo, userLenWord };
        }
    }

    /// <summary>
    /// A single zero word (two bytes) sent with queries that take no argument.
    /// </summary>
    internal struct EmptyWordParams : IFrameData
    {
        public byte[] ToFrameBytes()
        {
            return new byte[2];
        }
    }

    /// <summary>
    /// One byte: 0x01 turns FastID on, 0x00 off.
    /// </summary>
    internal struct SetFastidParams : IFrameData
    {
        private bool enable;

        public SetFastidParams(bool enable)
        {
            this.enable = enable;
        }

        public byte[] ToFrameBytes()
        {
            return new byte[] { (byte)(enable ? 0x01 : 0x00) };
        }
    }

    /// <summary>
    /// One 5-byte record as in the TransmitPower answer: antenna id, read power, then write power,
    /// each big-endian in hundredths of a dBm; both powers are set to the same value.
    /// </summary>
    internal struct SetTransmitPowerParams : IFrameData
    {
        private byte antennaId;
        private double powerDbm;

        public SetTransmitPowerParams(byte antennaId, double powerDbm)
        {
            this.antennaId = antennaId;
            this.powerDbm = powerDbm;
        }

        public byte[] ToFrameBytes()
        {
            var p = (int)System.Math.Round(powerDbm * 100);
            return new byte[] { antennaId, (byte)(p >> 8), (byte)p, (byte)(p >> 8), (byte)p };
        }
    }

    /// <summary>
    /// Save flag, then a mask with bit n-1 set for each enabled antenna n (1 to 8).
    /// </summary>
    internal struct SetAntennaSetupParams : IFrameData
    {
        private bool save;
        private byte[] enabledAntennas;

        public SetAntennaSetupParams(bool save, byte[] enabledAntennas)
        {
            this.save = save;
            this.enabledAntennas = enabledAntennas;
        }

        public byte[] ToFrameBytes()
        {
            byte mask = 0;
            foreach (var a in enabledAntennas)
                mask |= (byte)(1 << (a - 1));
            return new byte[] { (byte)(save ? 0x01 : 0x00), mask };
        }
    }

    /// <summary>
    /// Number of search rounds, big-endian; 0 searches until Stop_Continuous_Tag_Searching.
    /// </summary>
    internal struct ContinuousTagSearchParams : IFrameData
    {
        private ushort times;

        public ContinuousTagSearchParams(ushort times)
        {
            this.times = times;
        }

        public byte[] ToFrameBytes()
        {
            return new byte[] { (byte)(times >> 8), (byte)times };
        }
    }

    /// <summary>
    /// Access password (4 bytes), bank, start word (big-endian), word count, then the EPC length in
    /// bytes and the EPC of the tag to read.
    /// </summary>
    internal struct ReadTagDataParams : IFrameData
    {
        private byte[] epc;
        private byte[] password;
        private ReadBank bank;
        private ushort startWord;
        private byte wordCount;

        public ReadTagDataParams(byte[] epc, byte[] password, ReadBank bank, ushort startWord, byte wordCount)
        {
            this.epc = epc;
            this.password = password;
            this.bank = bank;
            this.startWord = startWord;
            this.wordCount = wordCount;
        }

        public byte[] ToFrameBytes()
        {
            var b = new byte[9 + epc.Length];
            System.Array.Copy(password, b, 4);
            b[4] = (byte)bank;
            b[5] = (byte)(startWord >> 8);
            b[6] = (byte)startWord;
            b[7] = wordCount;
            b[8] = (byte)epc.Length;
            epc.CopyTo(b, 9);
            return b;
        }
    }
}
