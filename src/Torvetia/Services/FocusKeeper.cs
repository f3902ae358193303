using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Torvetia.Services
{
    /// <summary>Когато диалог се затвори, фокусът се връща на прозореца, който го е отворил (иначе Windows
    /// понякога активира друга програма); Owner() дава активния прозорец за собственик на съобщения.</summary>
    public static class FocusKeeper
    {
        private static bool _installed;

        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            // статичният конструктор на Window трябва да е минал преди регистрацията (както в WindowFit)
            RuntimeHelpers.RunClassConstructor(typeof(Window).TypeHandle);
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, e) =>
            {
                var w = (Window)s;
                if (w.Owner != null) w.Closed += (_, _) => { if (w.Owner != null && w.Owner.IsVisible) w.Owner.Activate(); };
            }));
        }

        /// <summary>Активният прозорец на програмата или null, ако няма такъв.</summary>
        public static Window Owner()
            => Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible);
    }
}
