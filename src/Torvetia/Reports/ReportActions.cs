/*
 * Holds a static, settable callback that takes a string and an owner window; it stays null until
 * assigned, so callers must check it.
 */
using System;
using System.Windows;

namespace Torvetia.Reports;

public static class ReportActions
{
    public static Action<string, Window>? OpenStorno;
}
