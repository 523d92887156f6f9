/*
 * Entry point: builds the App, loads its XAML, runs it on an STA thread.
 */
using System;
using System.Windows;

namespace MineLix;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
