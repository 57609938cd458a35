/*
 * Applies the application configuration, then runs Form1 as the main window until it closes.
 */
using System;
using System.Windows.Forms;

namespace VelmeNo;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new Form1());
    }
}
