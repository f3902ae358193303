using System;

namespace Torvetia.Core.Models
{
    /// <summary>Код от продажбата, който няма в номенклатурата; Parametric — кодът на артикул от етикет на везна.</summary>
    public sealed class UnknownCodeRequest
    {
        public string Input { get; set; }
        public string Code { get; set; }
        public bool Parametric { get; set; }
        public string Context { get; set; }
    }

    /// <summary>Непознат код, чакащ да бъде свързан с артикул.</summary>
    public sealed class UnknownCode
    {
        public string Code { get; set; }
        public bool Parametric { get; set; }
        public int Count { get; set; }
        public DateTime LastLocal { get; set; }
        public string UserName { get; set; }
        public string Context { get; set; }
    }

    /// <summary>Код, за който продажбата не пита повече.</summary>
    public sealed class IgnoredCode
    {
        public string Code { get; set; }
        public DateTime Local { get; set; }
        public string UserName { get; set; }
        public string Note { get; set; }
    }
}
