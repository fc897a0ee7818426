/*
 * Shows one button per configured assistant, with the assistant's Number bound into the button's
 * Tag. A click raises AssistantSelected with that number as a string and then closes the picker.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ZaraClient.Common.Models;
using Microsoft.Extensions.DependencyInjection;

namespace TestToirWindowClient
{
    /// <summary>
    /// Логика взаимодействия для SelectAssistantWindow.xaml
    /// </summary>
    public partial class SelectAssistantWindow : System.Windows.Window
    {
        public Assistant[] Assistants { get; init; }

        public event EventHandler<string> AssistantSelected;

        public SelectAssistantWindow(AppConfig config)
        {
            // Set before InitializeComponent because the property raises no change notification;
            // the binding has to find the array when it is first evaluated.
            Assistants = config.Assistants;

            InitializeComponent();
        }

        private void OnButtonClick(Object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
                return;

            AssistantSelected?.Invoke(this, button.Tag.ToString());

            Close();
        }
    }
}
