/*
 * Wraps the Windows RPC UuidCreate call to produce a Guid and turns every non-success status into
 * an exception. The local-only status gets its own exception type, which derives from the general
 * one, so callers can catch either the specific case or both.
 */
using System;
using System.Runtime.InteropServices;

namespace BrilaLix.hyperDroid.Common.Interop
{
    public static class UUID
    {
        private const int RPC_S_OK = 0;
        private const int RPC_S_UUID_LOCAL_ONLY = 1824;

        public enum UUIDTYPE
        {
            GLOBAL
        }

        public class EUUID : Exception
        {
            public EUUID(string message) : base(message)
            {
            }
        }

        public class EUUIDLocalOnly : EUUID
        {
            public EUUIDLocalOnly() : base("The UUID is unique to this computer only")
            {
            }
        }

        [DllImport("rpcrt4.dll")]
        private static extern int UuidCreate(out Guid guid);

        public static Guid GenerateUUID(UUIDTYPE type)
        {
            Guid guid;
            int status = UuidCreate(out guid);
            // The local-only code is checked first; without this order it would fall into the
            // general failure branch below and lose its own exception type.
            if (status == RPC_S_UUID_LOCAL_ONLY)
            {
                throw new EUUIDLocalOnly();
            }
            if (status != RPC_S_OK)
            {
                throw new EUUID("UuidCreate failed with status " + status);
            }
            return guid;
        }
    }
}
