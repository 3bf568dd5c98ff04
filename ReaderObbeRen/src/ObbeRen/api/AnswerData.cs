/*
 * Decodes the payload bytes of reader answer frames into small value structs, one per kind of
 * answer, each implementing IAnswerData. Every struct reports through IsFixedLen and NeedLen
 * whether its payload has a fixed size (NeedLen gives it) or a variable one (NeedLen is -1).
 * FromFrameBytes checks the payload's length and, in some structs, its content, fills private
 * fields and returns false on a mismatch instead of throwing. Results are read back through getter
 * properties, and ToString renders them as text. Because these are structs, the fields that
 * FromFrameBytes fills belong to the variable it is called on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObbeRen.api
{
    /// <summary>
    /// Answer that carries no payload, so parsing succeeds only for a zero-length array.
    /// </summary>
    internal struct EmptyData : IAnswerData
    {
        #region IAnswerData
        public bool IsFixedLen => true;
        public int NeedLen => 0;
        public bool FromFrameBytes(byte[] frameBytes)
        {
            // Reading Length means a null array throws here rather than returning false; the same
            // holds in every struct below.
            if (frameBytes.Length != NeedLen)
                return false;
            return true;
        }

        public override string ToString()
        {
            return "EmptyData";
        }
        #endregion
    }

    /// <summary>
    /// Reader hardware version, decoded from three single bytes.
    /// </summary>
    internal struct HWVersion : IAnswerData
    {
        private byte mainVersion;
        private byte minorVersion;
        private byte supVersion;

        public byte MainVersion => mainVersion;
        public byte MinorVersion => minorVersion;
        public byte SupVersion => supVersion;
        #region IAnswerData
        public bool IsFixedLen => true;
        public int NeedLen => 3;
        public bool FromFrameBytes(byte[] frameBytes)
        {
            if (frameBytes.Length != NeedLen)
                return false;
            // Bytes map in order, so 02 01 05 gives mainVersion=2, minorVersion=1, supVersion=5.
            mainVersion = frameBytes[0];
            minorVersion = frameBytes[1];
            supVersion = frameBytes[2];
            return true;
        }

        public override string ToString()
        {
            return string.Format("{0}: mainVersion={1}, minorVersion={2}, supVersion={3}", "HWVersion", mainVersion, minorVersion, supVersion);
        }
        #endregion
    }

    /// <summary>
    /// Same three-byte layout as HWVersion, kept as a separate type so the two answers are told
    /// apart by type.
    /// </summary>
    internal struct FWVersion : IAnswerData
    {
        private byte mainVersion;
        private byte minorVersion;
        private byte supVersion;

        public byte MainVersion => mainVersion;
        public byte MinorVersion => minorVersion;
        public byte SupVersion => supVersion;
        #region IAnswerData
        public bool IsFixedLen => true;
        public int NeedLen => 3;
        public bool FromFrameBytes(byte[] frameBytes)
        {
            if (frameBytes.Length != NeedLen)
                return false;
            mainVersion = frameBytes[0];
            minorVersion = frameBytes[1];
            supVersion = frameBytes[2];
            return true;
        }

        public override string ToString()
        {
            return string.Format("{0}: mainVersion={1}, minorVersion={2}, supVersion={3}", "FWVersion", mainVersion, minorVersion, supVersion);
        }
        #endregion
    }

    internal struct ModuleId : IAnswerData
    {
        private string id;

        /// <summary>
        /// Null until FromFrameBytes has succeeded, since a default struct leaves the string unset.
        /// </summary>
        public string Id => id;

        #region IAnswerData
        public bool IsFixedLen => true;
        public int NeedLen => 4;
        public bool FromFrameBytes(byte[] frameBytes)
        {
            if (frameBytes.Length != NeedLen)
                return false;
            // The id is the four bytes as uppercase hex joined by dashes, such as "01-02-0A-FF".
            id = BitConverter.ToString(frameBytes);
            return true;
        }

        public override string ToString()
        {
            return "ModuleId: id=" + id;
        }
        #endregion
    }

    /// <summary>
    /// Plain success or failure answer carried in a single status byte.
    /// </summary>
    internal struct SimpleData : IAnswerData
    {
        private bool ok;

        public bool Ok => ok;

        #region IAnswerData
        public bool IsFixedLen => true;
        public int NeedLen => 1;
        public bool FromFrameBytes(byte[] frameBytes)
        {
            if (frameBytes.Length != NeedLen)
                return false;

            // Only 0x01 and 0x00 are accepted. Any other byte makes parsing fail, rather than
            // counting as true or false.
            if (frameBytes[0] == 0x01)
            {
                ok = true;
                return true;
            }
            else if (frameBytes[0] == 0x00)
            {
                ok = false;
                return true;
            }
            else
                return false;
        }

        public override string ToString()
        {
            return string.Format("{0}: ok:{1}", nameof(SimpleData), ok);
        }
        #endregion
    }

    internal struct TransmitPower : IAnswerData
    {
        /// <summary>
        /// A class, not a struct, so copying a TransmitPower copies the list reference and both
        /// copies share the same AntPower records.
        /// </summary>
        public class AntPower
        {
            public byte AntennaId;
            public double WritePowerDbm;
            public double ReadPowerDbm;
        }

        private List<AntPower> pwr;

        public List<AntPower> Powers => pwr;

        #region IAnswerData
        /// <summary>
        /// Variable length, so NeedLen is -1 and the length rule lives in FromFrameBytes.
        /// </summary>
        public bool IsFixedLen => false;

        public int NeedLen => -1;
        public bool FromFrameBytes(byte[] frameBytes)
        {
            // The length must be 1 + 5n. For example, 11 bytes describe two antennas.
            if (frameBytes.Length % 5 != 1)
                return false;

            // A fresh list on every call, so parsing again replaces the earlier records rather
            // than appending to them.
            pwr = new List<AntPower>();
            // The payload is a leading byte followed by 5-byte records: antenna id, read power,
            // then write power. Each power is big-endian in hundredths of a dBm, so 0x0B 0xB8 is
            // 3000, which gives 30.00 dBm.
            for (int i = 0; i < (frameBytes.Length - 1) / 5; i++)
            {
                // Record i starts after the leading byte, so with i=1 the record spans bytes 6 to
                // 10.
                var offset = i * 5 + 1;
                pwr.Add(new AntPower {
                    AntennaId = frameBytes[offset+0],
                    ReadPowerDbm = (frameBytes[offset + 1] * 256 + frameBytes[offset + 2]) / 100.0,
                    WritePowerDbm = (frameBytes[offset + 3] * 256 + frameBytes[offset + 4]) / 100.0
                });
            }
            return true;
        }

        public override string ToString()
        {
            // Each antenna gets its own tab-indented line ending in CRLF.
            var sb = new StringBuilder("TransmitPower: \r\n");
            foreach (var p in pwr)
                sb.Append($"\tAnt_{p.AntennaId} read={p.ReadPowerDbm}dbm write={p.WritePowerDbm}dbm\r\n");
            return sb.ToString();
        }
        #endregion
    }

    /// <summary>
    /// Frequency table whose first byte gives the point count, with three bytes per point after it.
    /// </summary>
    internal struct FrequencyHopping : IAnswerData
    {
        private double[] frequencyPointsMhz;

        public double[] FrequencyPointsMhz => frequencyPointsMhz;

        #region IAnswerData
        public bool IsFixedLen => false;

        public int NeedLen => -1;

        public bool FromFrameBytes(byte[] frameBytes)
        {
            // The length must be 1 + 3n, for example 7 bytes for two points.
            if (frameBytes.Length % 3 != 1)
                return false;
            // With 7 bytes, a first byte of 2 passes the next check, while 3 fails because only
            // two records fit.
            byte freqPoints = frameBytes[0];
            // The first byte gives the point count and must match the record count. Each point is
            // 3 bytes, big-endian, in kHz, so 0x0D 0xBB 0xA0 is 900000, which gives 900.0 MHz.
            if ((frameBytes.Length - 1) / 3 != freqPoints)
                return false;
            // Sized from the count byte, which the check above has matched to the record count, so
            // a count of 0 with a 1-byte payload gives an empty array.
            frequencyPointsMhz = new double[freqPoints];
            for (int i = 0; i < freqPoints; i++)
            {
                int offset = i * 3 + 1;
                frequencyPointsMhz[i] = (frameBytes[offset + 0] * 256 * 256 + frameBytes[offset + 1] * 256 + frameBytes[offset + 2]) / 1000.0;
            }
            return true;
        }

        public override string ToString()
        {
            var sb = new StringBuilder("FrequencyHopping: [");
            // Each point is written followed by ", ", so that separator also appears before the
            // closing bracket.
            foreach (var f in frequencyPointsMhz)
                sb.Append($"{f}mHz, ");
            sb.Append($"]");
            return sb.ToString();
        }
        #endregion
    }

    /// <summary>
    /// Gen2 parameter answer of exactly 8 bytes.
    /// </summary>
    internal struct Gen2Params : IAnswerData
    {
        private string bytes;

        #region IAnswerData
        public bool IsFixedLen => true;

        public int NeedLen => 8;

        public bool FromFrameBytes(byte[] frameBytes)
        {
            if (frameBytes.Length != NeedLen)
                return false;

            // Kept only as a hex string with no dashes, 16 characters for the 8 bytes. No fields
            // are decoded.
            bytes = BitConverter.ToString(frameBytes).Replace("-", "");
            return true;
        }

        public override string ToString()
        {
            return "FrequencyHopping: NotImplemented " + bytes;
        }
        #endregion
    }
    /// <summary>
    /// One-byte answer giving whether CW output is on.
    /// </summary>
    internal struct CwParams : IAnswerData
    {
        private bool cwOn;

        public bool CwOn => cwOn;

        #region IAnswerData
        public bool IsFixedLen => true;

        public int NeedLen => 1;

        public bool FromFrameBytes(byte[] frameBytes)
        {
            if (frameBytes.Length != NeedLen)
                return false;

            // Any value other than 0x01 is read as off.
            cwOn = (frameBytes[0] == 0x01);

            return true;
        }

        public override string ToString()
        {
            return string.Format("{0}: CwOn={1}", nameof(CwParams), cwOn);
        }
        #endregion
    }
    /// <summary>
    /// Answer that pairs a status byte with the RfLink setting.
    /// </summary>
    internal struct RfLinkCfg : IAnswerData
    {
        private bool ok;
        private RfLink rfLink;

        public bool Ok => ok;
        public RfLink RfLink => rfLink;

        #region IAnswerData
        public bool IsFixedLen => true;

        public int NeedLen => 2;

        public bool FromFrameBytes(byte[] frameBytes)
        {
            if (frameBytes.Length != NeedLen)
                return false;

            // A status byte (0x01 means success), then the RfLink value.
            ok = frameBytes[0] == 0x01;
            // Casting a byte to an enum does no range check, so a value the enum does not define
            // is kept and prints as its number.
            rfLink = (RfLink)frameBytes[1];
            return true;
        }

        public override string ToString()
        {
            return string.Format("{0}: ok={1}, rfLink={2}", nameof(RfLinkCfg), ok, rfLink);
        }
        #endregion
    }

    /// <summary>
    /// Answer giving a status and the multi-bank read mode.
    /// </summary>
    internal struct EpcTidUserRead : IAnswerData
    {
        private bool ok;
        private MultiReadMode mode;

        public bool Ok => ok;
        public MultiReadMode Mode => mode;

        #region IAnswerData
        public bool IsFixedLen => true;

        public int NeedLen => 4;

        public bool FromFrameBytes(byte[] frameBytes)
        {
            if (frameBytes.Length != NeedLen)
                return false;

            // A status byte, the mode, then the user-bank start word and word count, which are
            // not kept.
            ok = frameBytes[0] == 0x01;
            // As with RfLink, a byte with no matching MultiReadMode member is stored as its raw
            // number.
            mode = (MultiReadMode)frameBytes[1];
            return true;
        }

        public override string ToString()
        {
            return string.Format("{0}: ok={1}, mode={2}", nameof(EpcTidUserRead), ok, mode);
        }
        #endregion
    }

    /// <summary>
    /// Two-byte answer giving a status and whether FastID is on.
    /// </summary>
    internal struct FastId : IAnswerData
    {
        private bool ok;
        private bool enabled;

        public bool Ok => ok;
        public bool Enabled => enabled;

        #region IAnswerData
        public bool IsFixedLen => true;

        public int NeedLen => 2;

        public bool FromFrameBytes(byte[] frameBytes)
        {
            if (frameBytes.Length != NeedLen)
                return false;

            // A status byte, then 0x01 when FastID is on.
            ok = frameBytes[0] == 0x01;
            enabled = frameBytes[1] == 0x01;
            return true;
        }

        public override string ToString()
        {
            return string.Format("{0}: ok={1}, enabled={2}", nameof(FastId), ok, enabled);
        }
        #endregion
    }

    /// <summary>
    /// Turns a one-byte antenna bit mask into a list of antenna numbers.
    /// </summary>
    internal struct AntennasSetup : IAnswerData
    {
        private byte[] enabledAntennas;

        public byte[] EnabledAntennas => enabledAntennas;

        #region IAnswerData
        public bool IsFixedLen => true;

        public int NeedLen => 1;

        public bool FromFrameBytes(byte[] frameBytes)
        {
            if (frameBytes.Length != NeedLen)
                return false;

            // Bit n-1 of the mask is set for each enabled antenna n, so 0x05 gives antennas 1 and 3.
            var ants = new List<byte>();
            // Only eight bits exist, so antenna numbers range from 1 to 8; a mask of 0x00 gives an
            // empty array and ToString then prints nothing after the label.
            for (int i = 0; i < 8; i++)
                if ((frameBytes[0] & (1 << i)) != 0)
                    ants.Add((byte)(i + 1));
            enabledAntennas = ants.ToArray();
            return true;
        }

        public override string ToString()
        {
            return "AntennasSetup: " + string.Join(",", enabledAntennas);
        }
        #endregion
    }

    /// <summary>
    /// Result of a tag memory read, with a status flag followed by the data.
    /// </summary>
    internal struct ReadTagDataResult : IAnswerData
    {
        private bool ok;
        private string data;

        public bool Ok => ok;
        public string Data => data;

        #region IAnswerData
        public bool IsFixedLen => false;

        public int NeedLen => -1;

        public bool FromFrameBytes(byte[] frameBytes)
        {
            // Only an empty payload is rejected; a single status byte is enough.
            if (frameBytes.Length < 1)
                return false;

            // A ReadTagErrFlag, then the words read, kept as hex with no dashes.
            ok = (ReadTagErrFlag)frameBytes[0] == ReadTagErrFlag.OK;
            // With a lone status byte data is an empty string, and with a status byte followed by
            // 12 34 it is "1234".
            data = frameBytes.Length > 1 ? BitConverter.ToString(frameBytes, 1).Replace("-", "") : "";
            return true;
        }

        public override string ToString()
        {
            return string.Format("{0}: ok={1}, data={2}", nameof(ReadTagDataResult), ok, data);
        }
        #endregion
    }

    /// <summary>
    /// One tag report (Continuous_Tag_Search_Response) of a running inventory.
    /// </summary>
    internal struct SingleTag : IAnswerData
    {
        /// <summary>
        /// Antenna number as sent, 1 to 8.
        /// </summary>
        private byte antNo;
        /// <summary>
        /// Signed RSSI in dBm, already scaled from tenths.
        /// </summary>
        private double rssi;
        /// <summary>
        /// Raw EPC bytes, kept alongside the hex string in epc.
        /// </summary>
        private byte[] epcBytes;
        private string epc;
        private string tid;

        public int AntNo => antNo;
        public double Rssi => rssi;
        public byte[] EpcBytes => epcBytes;
        public string Epc => epc;
        public string Tid => tid;
        /// <summary>
        /// True only when the frame carried a non-zero TID length.
        /// </summary>
        public bool HasTid => tid.Length > 0;

        #region IAnswerData
        public bool IsFixedLen => false;

        public int NeedLen => -1;

        public bool FromFrameBytes(byte[] frameBytes)
        {
            // Antenna (1 to 8), RSSI as a signed big-endian count of tenths of a dBm, the EPC
            // length and EPC, then the TID length and TID (length 0 when no TID was read).
            // Example: 01 FD 6F 02 AB CD 00 is antenna 1, -65.7 dBm, EPC "ABCD", no TID.
            if (frameBytes.Length < 5)
                return false;
            // The EPC length sits at byte 3 and also fixes where the TID length byte is found.
            int epcLen = frameBytes[3];
            // The first test makes sure index 4 + epcLen exists before it is read, and the second
            // demands the total be exactly 5 + epcLen + TID length; the example frame gives 5 + 2
            // + 0 = 7.
            if (frameBytes.Length < 5 + epcLen || frameBytes.Length != 5 + epcLen + frameBytes[4 + epcLen])
                return false;
            antNo = frameBytes[0];
            // Casting to short makes values above 0x7FFF negative, so FD 6F is 64879, which
            // becomes -657 and then -65.7.
            rssi = (short)((frameBytes[1] << 8) + frameBytes[2]) / 10.0;
            epcBytes = new byte[epcLen];
            Array.Copy(frameBytes, 4, epcBytes, 0, epcLen);
            epc = BitConverter.ToString(epcBytes).Replace("-", "");
            // Hex runs from offset 5 + epcLen to the end of the array, which the length check has
            // made exactly the TID bytes.
            tid = frameBytes[4 + epcLen] > 0 ? BitConverter.ToString(frameBytes, 5 + epcLen).Replace("-", "") : "";
            return true;
        }

        public override string ToString()
        {
            return string.Format("{0}: ant={1}, rssi={2}, epc={3}, tid={4}", nameof(SingleTag), antNo, rssi, epc, tid);
        }
        #endregion
    }
}
