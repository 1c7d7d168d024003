/*
 * Queues an action on the application dispatcher at Background priority, after pending
 * higher-priority work.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace RadioEncoder.App.Windows;

internal static class SessionCommit
{
    public static void AfterDialogsClose(Action action)
    {
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, action);
    }
}
