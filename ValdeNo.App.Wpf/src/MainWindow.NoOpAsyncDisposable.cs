/*
 * Gives MainWindow a shared IAsyncDisposable whose disposal does nothing and finishes
 * synchronously.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace ValdeNo.App.Wpf;

public partial class MainWindow : Window
{
    private sealed class NoOpAsyncDisposable : IAsyncDisposable
    {
        /// <summary>
        /// Stateless, so one shared instance serves every caller.
        /// </summary>
        public static NoOpAsyncDisposable Instance { get; } = new NoOpAsyncDisposable();

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
