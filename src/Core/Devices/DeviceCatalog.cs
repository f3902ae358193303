/*
 * Lists the device groups and the models that can be chosen in each, for the device settings.
 * Groups builds a new list on every read from the current static keys, so keys assigned at startup
 * show up in every later read. A setting's key is the group key plus a suffix, for example "Scale"
 * + PortSuffix gives "Scale.port".
 */
using System.Collections.Generic;

namespace Torvetia.Devices
{
    /// <summary>Групите устройства и моделите във всяка. Настройките на група се пазят
    /// (в обхвата на устройствата) под ключ „група“ + наставка: ModelSuffix, PortSuffix …
    /// Имената на групите и на модела ESC/POS са тези, с които ги сравнява администрацията: програмата ги подава при
    /// старта.</summary>
    public static class DeviceCatalog
    {
        /// <summary>
        /// These are static fields rather than constants so startup can assign them. A list already
        /// read from Groups keeps the keys it was built with.
        /// </summary>
        public static string PrinterKey = "Printer";
        public static string ScaleKey = "Scale";
        public static string TerminalKey = "Kkt";
        public static string EscPosModel = "escpos";

        public const string ModelSuffix = ".model";
        public const string PortSuffix = ".port";
        public const string BaudSuffix = ".baud";
        public const string TcpSuffix = ".tcp";
        public const string HostSuffix = ".host";
        public const string TcpPortSuffix = ".tcpport";

        /// <summary>
        /// Every model listed here is flagged as implemented.
        /// </summary>
        public static IList<DeviceGroup> Groups => new List<DeviceGroup>
        {
            new DeviceGroup(PrinterKey, "Принтер за бележки", new DeviceModel(EscPosModel, "ESC/POS принтер", true)),
            new DeviceGroup(ScaleKey, "Везна",
                new DeviceModel(ScaleModels.Tis, "Elicom (протокол TIS) — COM или LAN", true),
                new DeviceModel(ScaleModels.Datecs, "Datecs DT-W", true)),
            new DeviceGroup(TerminalKey, "Картов терминал",
                new DeviceModel(PayTerminals.DatecsPay, "Datecs (DatecsPay), свързан към компютъра", true),
                new DeviceModel(PayTerminals.ViaFiscal, "През фискалното устройство", true),
                new DeviceModel(PayTerminals.Cuples, "Самостоятелен терминал (потвърждава касиерът)", true)),
        };
    }

    public sealed class DeviceGroup
    {
        public string Key { get; }
        public string Name { get; }
        public IList<DeviceModel> Models { get; }

        /// <summary>
        /// Models holds the params array itself, so it has a fixed size and adding to it throws.
        /// </summary>
        public DeviceGroup(string key, string name, params DeviceModel[] models)
        {
            Key = key;
            Name = name;
            Models = models;
        }
    }

    public sealed class DeviceModel
    {
        public string Key { get; }
        public string Name { get; }
        public bool Implemented { get; }

        public DeviceModel(string key, string name, bool implemented)
        {
            Key = key;
            Name = name;
            Implemented = implemented;
        }
    }
}
