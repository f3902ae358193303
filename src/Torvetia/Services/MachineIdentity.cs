using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Torvetia.Core.Services;
using Torvetia.Core.Services.Licensing;

namespace Torvetia.Services
{
    /// <summary>Кой е този компютър и тази инсталация.</summary>
    public static class MachineIdentity
    {
        /// <summary>Номерът на инсталацията: създава се веднъж в папката с данни (install.id).</summary>
        public static string InstallId()
        {
            string path = Path.Combine(AppPaths.DataRoot, "install.id");
            try
            {
                string id = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
                if (id.Length > 0) return id;
                id = Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(AppPaths.DataRoot);
                File.WriteAllText(path, id);
                return id;
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Стойност от HKLM или "" (няма я, или системата няма регистър).</summary>
        internal static string Machine(string key, params string[] names)
        {
            try
            {
                using (var rk = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (rk == null) return "";
                    var sb = new StringBuilder();
                    foreach (var n in names) sb.Append(rk.GetValue(n) as string);
                    return sb.ToString().Trim();
                }
            }
            catch (Exception) { return ""; }
        }
    }

    /// <summary>
    /// Отпечатъкът на компютъра от три части по 16 бита: дънната платка, машината (MachineGuid) и
    /// инсталацията. Липсваща част е 0. Лицензът важи, ако поне две части съвпадат.
    /// </summary>
    public sealed class Fingerprint
    {
        public int Board16 { get; private set; }
        public int Machine16 { get; private set; }
        public int Install16 { get; private set; }

        public int PresentCount => (Board16 != 0 ? 1 : 0) + (Machine16 != 0 ? 1 : 0) + (Install16 != 0 ? 1 : 0);

        /// <summary>"BBBB-MMMM-IIII" (шестнадесетично).</summary>
        public string Code => Board16.ToString("X4") + "-" + Machine16.ToString("X4") + "-" + Install16.ToString("X4");

        public int Machine24 => Voucher.Machine24(Board16, Machine16, Install16);

        public static Fingerprint Current() => new Fingerprint
        {
            Board16 = Part(MachineIdentity.Machine(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer", "BaseBoardProduct", "SystemProductName")),
            Machine16 = Part(MachineIdentity.Machine(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid")),
            Install16 = Part(MachineIdentity.InstallId())
        };

        /// <summary>Колко налични части съвпадат с кода (MachineCode), записан в лиценза.</summary>
        public int Matches(string code)
        {
            var p = (code ?? "").Split('-');
            if (p.Length != 3) return 0;
            int n = 0;
            if (Board16 != 0 && p[0] == Board16.ToString("X4")) n++;
            if (Machine16 != 0 && p[1] == Machine16.ToString("X4")) n++;
            if (Install16 != 0 && p[2] == Install16.ToString("X4")) n++;
            return n;
        }

        private static int Part(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                return (h[0] << 8 | h[1]) == 0 ? 1 : h[0] << 8 | h[1];
            }
        }
    }
}
