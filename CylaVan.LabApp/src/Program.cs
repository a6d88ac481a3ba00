/*
 * Builds one WPF window with a heading, a button and a status line, then runs the message loop.
 * Clicking the button only rewrites the status text and saves nothing. The button is reached by
 * its position in the panel, so reordering children breaks the casts below.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace CylaVan.LabApp;

public static class Program
{
    /// <summary>
    /// WPF requires a single-threaded apartment, and creating the Application fails without it.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        var app = new Application();
        var window = new Window
        {
            Title = "IKT laboratorij",
            Width = 420,
            Height = 220,
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Children =
                {
                    new TextBlock { Text = "Otključaj laboratorij", FontSize = 22, Margin = new Thickness(0, 0, 0, 16) },
                    new Button { Content = "State A: kupnja 199.99 / 6 kom. (bez narudžbe)" }
                }
            }
        };

        // Appended after construction, so it becomes child index 2 and the button stays at index
        // 1.
        var status = new TextBlock { Text = "MembershipDiscoveryAgent će pratiti ovaj lokalni klik.", Margin = new Thickness(0, 16, 0, 0) };
        ((StackPanel)window.Content).Children.Add(status);
        ((Button)((StackPanel)window.Content).Children[1]).Click += (_, _) => status.Text = "Klik opažen u laboratoriju; narudžba NIJE spremljena.";
        // The capture host's gate passes only this automation id.
        AutomationProperties.SetAutomationId((Button)((StackPanel)window.Content).Children[1], "Lab.Save");
        // Blocks until the window closes.
        app.Run(window);
    }
}
