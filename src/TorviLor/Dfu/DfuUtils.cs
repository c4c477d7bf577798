/*
 * Holds shared constants, namely service and characteristic GUIDs and short command byte arrays,
 * all static readonly so each is built once.
 */
using System;
using System.Net.Http;


namespace TorviLor.Dfu
{
    class DfuUuids
    {
        public static readonly Guid SecureDfu = new Guid("0000FE59-0000-1000-8000-00805F9B34FB");
        public static readonly Guid DfuControlChar = new Guid("8EC90003-F315-4F60-9FB8-838830DAEA50");
        public static readonly Guid DfuPacketChar = new Guid("8EC90002-F315-4F60-9FB8-838830DAEA50");
        public static readonly Guid DfuControlChar2 = new Guid("8EC90001-F315-4F60-9FB8-838830DAEA50");
        public static readonly Guid ClientCharConfig = new Guid("00002902-0000-1000-8000-00805f9b34fb");
    }

    class DfuConstants
    {
        /// <summary>
        /// These arrays are shared instances, and readonly protects only the reference, so callers
        /// must not change their elements.
        /// </summary>
        public static readonly byte[] IndicationValue = {0x02, 0x00};

        public static readonly byte[] OpCodeEnterBootLoader = {0x01};

        public static readonly byte[] OpCodeSelectObject = {0x06, 0x00};

        public static readonly byte[] OpCodeCalculateChecksum = {0x03};

        public static readonly byte[] OpCodeExecute = {0x04};
    }
}
