using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using App.Printing;

namespace Torvetia.Services;

/// <summary>Окна живут `SizeToContent`: размер растёт по мере загрузки данных — формат/сортировка таблиц,
/// дерево групп, список строк. На компактных мониторах после роста окно уплывало за нижний край.
/// Глобальный обработчик подгоняет его обратно в рабочую область, не трогая окна, где юзер растягивал мышью.</summary>
public static class WindowFit
{
    /// <summary>
    /// Set once by Install and never cleared, so repeated calls register the class handler only
    /// once.
    /// </summary>
    private static bool _installed;

    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        // статический конструктор Window должен отработать до регистрации обработчика класса
        RuntimeHelpers.RunClassConstructor(typeof(Window).TypeHandle);
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.SizeChangedEvent,
            (SizeChangedEventHandler)Window_SizeChanged);
    }

    private static void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // экранную клавиатуру не подгоняем
        if (sender is not Window w || w is KeyboardWindow || !e.HeightChanged) return;
        // подгонка после обработки события: при первом показе высота после загрузки вьюмодели
        // ещё меняется, и подгонять именно финальное значение можно только через диспетчер
        w.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => Fit(w, SystemParameters.WorkArea));
    }

    /// <summary>Опускает окно обратно в рабочую область. Невидимое, свёрнутое и развёрнутое — в покое, без эффекта.</summary>
    public static void Fit(Window w, Rect wa)
    {
        // Minimized, maximized or hidden windows keep their state and are never moved.
        if (!w.IsVisible || w.WindowState != WindowState.Normal) return;
        // Windows the user resized by hand lose SizeToContent.Height, so they are skipped here.
        if (w.SizeToContent != SizeToContent.Height && w.SizeToContent != SizeToContent.WidthAndHeight) return;
        double top = w.Top, left = w.Left, h = w.ActualHeight;
        if (double.IsNaN(top) || double.IsNaN(left) || h <= 0) return;
        // координаты вне рабочей области (например, ~(-32000) у свёрнутого окна) заведомо чужие:
        // подгонка только когда центр окна по горизонтали и его верх лежат в рабочей области
        double midX = left + w.ActualWidth / 2;
        // Allows one pixel above the work area for rounding; a minimized window near -32000 fails
        // the check and is left alone.
        if (midX < wa.Left || midX > wa.Right || top < wa.Top - 1 || top > wa.Bottom) return;
        if (top + h <= wa.Bottom) return;
        // Keeps the top edge inside: a window taller than the work area, e.g. height 900 with work
        // area 0..740, goes to Top 0 and is cut at the bottom, not the top.
        w.Top = Math.Max(wa.Top, wa.Bottom - h);
    }
}
