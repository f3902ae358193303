/*
 * Adds keyboard shortcuts to every window except MainWindow. Install registers a SizeChanged class
 * handler for all buttons, and the first such event registers PreviewKeyDown and KeyDown class
 * handlers for all windows. On resize, a button with a string label gets one of two suffixes,
 * chosen by whether its label starts with a table string or marks it as a cancel button. Plain F10
 * and Escape then click the matching visible, enabled button nearest the keyboard focus.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Resources;

namespace Torvetia.Services;

/// <summary>
/// Горячие клавиши окон. Кнопкам с надписью на заданное начало дописывается подсказка
/// клавиши. F10 нажимает такую кнопку. Esc нажимает кнопку закрытия, если в окне нет
/// кнопки с IsCancel. Главное окно не затрагивается.
/// </summary>
public static class HotKeys
{
    private const string Prefix = "Запиши";
    private const string Hint = " (F10)";
    private const string CancelHint = " (Esc)";

    private static bool installed;
    private static bool globalWired;

    public static void Install()
    {
        if (installed) return;
        installed = true;
        // Runs the static constructors of Window and Button before the class handler is added to
        // Button.
        RuntimeHelpers.RunClassConstructor(typeof(Window).TypeHandle);
        RuntimeHelpers.RunClassConstructor(typeof(Button).TypeHandle);
        EventManager.RegisterClassHandler(typeof(Button), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler(OnButtonSizeChanged));
    }

    // Обработчики клавиш окон вешаются один раз, при первом изменении размера кнопки.
    private static void WireGlobalHandlers()
    {
        // This is called on every button resize, and the flag keeps the window key handlers from
        // being registered more than once.
        if (globalWired) return;
        globalWired = true;
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyDownEvent,
            new KeyEventHandler(OnPreviewKeyDown));
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.KeyDownEvent,
            new KeyEventHandler(OnKeyDown));
    }

    /// <summary>
    /// A null window counts as main, so buttons not yet in a window and events from non-window
    /// senders are skipped.
    /// </summary>
    private static bool IsMainWindow(Window? window) => window == null || window is MainWindow;

    private static bool IsHinted(Button button) =>
        button.Content is string label &&
        label.StartsWith(StringTable.StringAt480(), StringComparison.Ordinal);

    private static bool IsCancelOnly(Button button)
    {
        // An IsCancel button counts here whatever its label says.
        if (button.IsCancel) return true;
        if (!(button.Content is string label)) return false;
        foreach (var m in Orphan)
            if (label.StartsWith(m, StringComparison.Ordinal)) return true;
        return false;
    }

    private static readonly string[] Orphan = { StringTable.CachedString130(), StringTable.CachedString143() };

    private static void OnButtonSizeChanged(object sender, SizeChangedEventArgs e)
    {
        WireGlobalHandlers();
        var button = sender as Button;
        if (!(button is { Content: string title })) return;
        // A label that already contains '(' is never changed again.
        if (title is null || title.IndexOf('(') >= 0) return;
        if (IsMainWindow(Window.GetWindow(button))) return;
        // The hinted test runs first, so a button that passes both tests gets only the first
        // suffix.
        if (IsHinted(button)) button.Content = title + StringTable.iz();
        else if (IsCancelOnly(button)) button.Content = title + StringTable.JA();
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var window = sender as Window;
        if (IsMainWindow(window)) return;
        // F10 can arrive as Key.System with the real key in SystemKey, so both forms are accepted.
        // Any held modifier, such as Shift+F10, makes the key ignored.
        if (!(e.Key == Key.F10 || (e.Key == Key.System && e.SystemKey == Key.F10)) ||
            Keyboard.Modifiers != ModifierKeys.None) return;

        Button? target = FirstEligibleButton(window!, IsHinted);
        if (target == null) return;
        e.Handled = true; // иначе F10 в Windows включает меню окна
        Click(target);
    }

    // Esc нажимает кнопку закрытия по надписи, только если в окне нет кнопки
    // с IsCancel: такую кнопку WPF нажимает по Esc сам.
    private static void OnKeyDown(object sender, KeyEventArgs e)
    {
        var window = sender as Window;
        if (IsMainWindow(window)) return;
        // Escape already handled by another element is left alone.
        if (e.Key != Key.Escape || e.Handled) return;
        Button? target = FirstEligibleButton(window!, b => !b.IsCancel && IsCancelOnly(b));
        // HasHinted walks the same filtered set, so only a visible, enabled IsCancel button blocks
        // this click.
        if (target == null || HasHinted(window!, b => b.IsCancel)) return;
        e.Handled = true;
        Click(target);
    }

    private static void Click(Button button)
    {
        button.Focus();
        // Raising ClickEvent directly runs only the Click handlers and bypasses the button's
        // OnClick, so a bound Command is not executed.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, button));
    }

    private static bool HasHinted(Window window, Func<Button, bool> hinted)
    {
        foreach (var b in HintedButtons(window))
            if (hinted(b)) return true;
        return false;
    }

    private static Button? FirstEligibleButton(Window window, Func<Button, bool> take)
    {
        // Из подходящих кнопок выбирается та, что ближе всего к элементу в фокусе.
        var focused = System.Windows.Input.FocusManager.GetFocusedElement(window)
                    as DependencyObject ?? System.Windows.Input.Keyboard.FocusedElement as DependencyObject;
        // The chain holds the focused element first and then each ancestor up to the root, so an
        // element's index is its distance from the focus.
        var chain = new List<DependencyObject>();
        while (focused != null)
        {
            chain.Add(focused);
            focused = Parent(focused);
        }

        Button? best = null;
        var bestRank = int.MaxValue;
        foreach (var b in HintedButtons(window))
        {
            if (!take(b)) continue;

            // Rank is the chain index of the first ancestor the button shares with the focus. A
            // focused button scores 0. With no shared ancestor or no focus, the rank stays at
            // 1<<30, which is still below the int.MaxValue start, so some button is still chosen.
            var rank = 1 << 30;
            for (DependencyObject? current = b; current != null; current = Parent(current))
            {
                var at = chain.IndexOf(current);
                if (at >= 0) { rank = at; break; }
            }
            // The strict comparison keeps the earliest button in tree order when ranks tie.
            if (rank >= bestRank) continue;

            bestRank = rank;
            best = b;
        }
        return best;
    }

    /// <summary>
    /// Родитель в визуальном дереве, а если его нет — в логическом.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject node)
    {
        // Non-visual content elements such as Run have only a logical parent. A visual with no
        // visual parent also falls back to its logical one.
        if (node is Visual or System.Windows.Media.Media3D.Visual3D)
        {
            var up = VisualTreeHelper.GetParent(node);
            if (up != null) return up;
        }
        return LogicalTreeHelper.GetParent(node);
    }

    // Все видимые и доступные кнопки в визуальном дереве; внутрь самих кнопок не заходим.
    private static IEnumerable<Button> HintedButtons(DependencyObject start)
    {
        // The walk is depth-first in visual-tree order, and that order decides ties in
        // FirstEligibleButton.
        var count = VisualTreeHelper.GetChildrenCount(start);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(start, i);
            if (child is Button b)
            {
                if (b.IsVisible && b.IsEnabled) yield return b;
                // A button's own subtree is not searched, so a button nested inside another button
                // is never found.
                continue;
            }
            foreach (var b2 in HintedButtons(child)) yield return b2;
        }
    }
}
