using System;
using System.Collections.Generic;
using Torvetia.Fiscal.Datecs;
using Torvetia.Fiscal.Tremol;

namespace Torvetia.Fiscal
{
    /// <summary>The operators a device knows, read in each dialect, and the passwords they have when delivered.</summary>
    public static class DeviceOperators
    {
        /// <summary>Command 112 (70h): the operator's counters, its name last. The device does not tell the password.</summary>
        public static List<DeviceOperator> Read112(DatecsProtocol protocol, int max)
            => Read(max, no =>
            {
                var f = protocol.Send(0x70, no.ToString(), 1500).Data.Split(',');
                return new DeviceOperator { No = no, Name = f[f.Length - 1].Trim() };
            });

        /// <summary>The parameters OperName and OperPasw of each operator.</summary>
        public static List<DeviceOperator> ReadX(DatecsXProtocol protocol, int max)
            => Read(max, no =>
            {
                var name = protocol.Send(0xFF, "OperName\t" + no + "\t\t", 1500);
                if (name.ErrorCode != 0) return null;
                var pass = protocol.Send(0xFF, "OperPasw\t" + no + "\t\t", 1500);
                return new DeviceOperator
                {
                    No = no,
                    Name = name.Fields.Length > 0 ? name.Fields[0].Trim() : "",
                    Password = pass.ErrorCode == 0 && pass.Fields.Length > 0 ? pass.Fields[0].Trim() : null,
                };
            });

        /// <summary>Command 6Ah: number;name;password.</summary>
        public static List<DeviceOperator> ReadTremol(TremolZfpProtocol protocol, int max)
            => Read(max, no =>
            {
                var r = protocol.Send(0x6A, no.ToString(), 1500, 2000);
                if (!r.Ok || r.Data == null) return null;
                var f = r.Data.Split(';');
                return new DeviceOperator { No = no, Name = f.Length > 1 ? f[1].Trim() : "", Password = f.Length > 2 ? f[2].Trim() : null };
            });

        /// <summary>Operators 1..max until the device refuses one.</summary>
        private static List<DeviceOperator> Read(int max, Func<int, DeviceOperator> read)
        {
            var all = new List<DeviceOperator>();
            for (int no = 1; no <= max; no++)
            {
                DeviceOperator o;
                try { o = read(no); }
                catch (FiscalProtocolException) { break; }
                catch (TimeoutException) { break; }
                if (o == null) break;
                all.Add(o);
            }
            return all;
        }

        /// <summary>
        /// The passwords an operator has when the device is delivered, most likely first.
        /// Dialects: 1 Datecs cash register, 2 Datecs fiscal printer, 3 Datecs X, 4 Tremol, 5 Daisy.
        /// </summary>
        public static List<string> FactoryHints(int dialect, string model, int no)
        {
            switch (dialect)
            {
                case 1:
                case 5: return new List<string> { no.ToString() };
                case 2:
                case 3: return new List<string> { no.ToString(), "0000" };
                case 4: return new List<string> { "0" };
                default: return new List<string>();
            }
        }
    }
}
