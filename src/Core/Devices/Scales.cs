using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace Torvetia.Devices
{
    /// <summary>Везна, от която се чете тегло.</summary>
    public interface IScale : IDisposable
    {
        /// <summary>Едно запитване и отговорът на везната.</summary>
        ScaleReading Read();
        /// <summary>Стабилно тегло в kg; 0, ако везната отговори без потвърдено тегло.
        /// Без отговор — IOException.</summary>
        decimal ReadWeightKg();
    }

    /// <summary>Едно четене: изпратеното, полученото и теглото, ако е потвърдено (стабилно).</summary>
    public sealed class ScaleReading
    {
        public decimal? WeightKg;
        public bool Answered;
        public string Note;
        public byte[] Sent;
        public byte[] Received;
    }

    public static class ScaleModels
    {
        /// <summary>Elicom по протокола TIS — COM порт или LAN.</summary>
        public const string Tis = "tis";
        /// <summary>Datecs DT-W.</summary>
        public const string Datecs = "dtw";
    }

    /// <summary>Настройките на везната (група Scale на DeviceCatalog).</summary>
    public sealed class ScaleConfig
    {
        public string Model;
        public bool Network;
        public string Port;
        public int Baud;
        public string Host;
        public int NetPort;
        /// <summary>Номер на везната; 0 — отговаря която и да е.</summary>
        public byte ScaleNo;

        /// <summary>Ключът, под който администрацията пази номера на везната; програмата го подава при старта.</summary>
        public static string NumberKey = "ScaleNo";

        public static ScaleConfig From(Func<string, string, string> read)
        {
            string g = DeviceCatalog.ScaleKey;
            int baud, netPort;
            byte no;
            return new ScaleConfig
            {
                Model = read(g + DeviceCatalog.ModelSuffix, ""),
                Network = read(g + DeviceCatalog.TcpSuffix, "0") == "1",
                Port = read(g + DeviceCatalog.PortSuffix, "COM1"),
                Baud = int.TryParse(read(g + DeviceCatalog.BaudSuffix, "9600"), out baud) ? baud : 9600,
                Host = read(g + DeviceCatalog.HostSuffix, ""),
                NetPort = int.TryParse(read(g + DeviceCatalog.TcpPortSuffix, "5001"), out netPort) ? netPort : 5001,
                ScaleNo = byte.TryParse(read(NumberKey, "0"), out no) ? no : (byte)0,
            };
        }

        public ScaleLink Link()
        {
            return new ScaleLink { Network = Network, Port = Port, Baud = Baud, Host = Host, NetPort = NetPort };
        }
    }

    /// <summary>Връзката с везната — COM порт или TCP; отваря се при първата команда.</summary>
    public sealed class ScaleLink
    {
        public bool Network;
        public string Port;
        public int Baud;
        public string Host;
        public int NetPort;
        public int TimeoutMs = 1000;

        public Stream Open()
        {
            if (Network)
            {
                var client = new TcpClient();
                try
                {
                    if (!client.ConnectAsync(Host, NetPort).Wait(TimeoutMs)) throw new IOException("Няма връзка с " + this);
                }
                catch (AggregateException ex) { client.Close(); throw ex.GetBaseException(); }
                catch (IOException) { client.Close(); throw; }
                client.ReceiveTimeout = TimeoutMs;
                client.SendTimeout = TimeoutMs;
                return new NetworkStream(client.Client, true);
            }
            var port = new SerialPort(Port, Baud) { ReadTimeout = TimeoutMs, WriteTimeout = TimeoutMs };
            port.Open();
            return port.BaseStream;
        }

        /// <summary>Чете до count байта; при изтекло време връща полученото дотогава.</summary>
        internal byte[] ReadSome(Stream s, int count)
        {
            var buf = new byte[count];
            int got = 0;
            try
            {
                while (got < count)
                {
                    int n = s.Read(buf, got, count - got);
                    if (n <= 0) break;
                    got += n;
                }
            }
            catch (IOException) { }
            catch (TimeoutException) { }
            Array.Resize(ref buf, got);
            return buf;
        }

        public override string ToString() { return Network ? Host + ":" + NetPort : Port + " " + Baud; }
    }

    public static class Scales
    {
        /// <summary>Драйвер за модела от настройките; null, ако не е избрана конкретна везна.</summary>
        public static IScale Create(ScaleConfig cfg)
        {
            if (cfg == null) return null;
            switch (cfg.Model)
            {
                case ScaleModels.Tis: return new TisScale(cfg.Link(), cfg.ScaleNo);
                case ScaleModels.Datecs: return new DtwScale(cfg.Link());
                default: return null;
            }
        }
    }

    /// <summary>Запитване → отговор с фиксирана дължина; при непълен отговор връзката се затваря
    /// (следващото четене отваря нова, та закъснял отговор не се чете като следващ).</summary>
    internal abstract class ScaleBase : IScale
    {
        private readonly ScaleLink _link;
        private Stream _stream;

        protected ScaleBase(ScaleLink link) { _link = link; }

        protected abstract byte[] Request();
        protected abstract int AnswerLength { get; }
        /// <summary>Теглото от пълен отговор; null, ако не е стабилно.</summary>
        protected abstract decimal? Parse(byte[] answer, out bool valid);

        public ScaleReading Read()
        {
            var r = new ScaleReading { Sent = Request() };
            bool whole = false;
            try
            {
                if (_stream == null) _stream = _link.Open();
                _stream.Write(r.Sent, 0, r.Sent.Length);
                r.Received = _link.ReadSome(_stream, AnswerLength);
                whole = r.Received.Length == AnswerLength;
            }
            finally
            {
                if (!whole) Dispose();
            }
            r.Answered = r.Received.Length > 0;
            bool valid;
            if (whole) r.WeightKg = Parse(r.Received, out valid);
            else valid = false;
            if (r.Answered && !valid) r.Note = "Неразпознат отговор от везната.";
            return r;
        }

        public decimal ReadWeightKg()
        {
            var r = Read();
            if (!r.Answered) throw new IOException("Везната не отговаря (" + _link + ").");
            return r.WeightKg ?? 0m;
        }

        public void Dispose()
        {
            var s = _stream;
            _stream = null;
            if (s != null) s.Dispose();
        }
    }

    /// <summary>Elicom/TIS: запитване 5A AA nn, отговор 5A AA nn st w w w cs (грамове, st: 1 — стабилно, 2 — минус).</summary>
    internal sealed class TisScale : ScaleBase
    {
        private readonly byte _no;

        public TisScale(ScaleLink link, byte scaleNo) : base(link) { _no = scaleNo; }

        protected override byte[] Request() { return ElicomFrame.WeightRequest(_no); }

        protected override int AnswerLength { get { return 8; } }

        protected override decimal? Parse(byte[] a, out bool valid)
        {
            valid = a[0] == ElicomFrame.Head && a[1] == ElicomFrame.Poll && (_no == 0 || a[2] == _no) && a[7] == ElicomFrame.Checksum(a, 2, 5);
            if (!valid || (a[3] & 1) == 0) return null;
            decimal kg = ((a[4] << 16) | (a[5] << 8) | a[6]) / 1000m;
            return (a[3] & 2) != 0 ? -kg : kg;
        }
    }

    /// <summary>Datecs DT-W: запитване ENQ, отговор „S“ (стабилно) или „U“, 6 цифри грамове, CR LF.</summary>
    internal sealed class DtwScale : ScaleBase
    {
        public DtwScale(ScaleLink link) : base(link) { }

        protected override byte[] Request() { return new byte[] { 0x05 }; }

        protected override int AnswerLength { get { return 9; } }

        protected override decimal? Parse(byte[] a, out bool valid)
        {
            string text = System.Text.Encoding.ASCII.GetString(a);
            int grams = 0;
            valid = (text[0] == 'S' || text[0] == 'U') && text.EndsWith("\r\n")
                && int.TryParse(text.Substring(1, 6), NumberStyles.None, CultureInfo.InvariantCulture, out grams);
            return valid && text[0] == 'S' ? grams / 1000m : (decimal?)null;
        }
    }
}
