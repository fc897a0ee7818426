/*
 * Turns a list of server-described window elements into WPF controls appended to a StackPanel.
 * BuildInterface divides the width evenly among the elements at one level and dispatches each by
 * type. Divisions become horizontal StackPanels filled by recursing into BuildInterface. Buttons
 * receive the caller's click handler, which ClearButtons later detaches by walking the same nested
 * panels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Google.Protobuf.Collections;
using ZaraGrpcClient;

namespace TestToirWindowClient.Services
{
    public static class WindowBuilder
    {
        private const int ElementLeftMargin = 10;
        private const int WindowRightPadding = 10;

        public static void BuildInterface(RepeatedField<WindowElement> elements, StackPanel parentStack, double windowWidth, RoutedEventHandler onButtonClick)
        {
            // Each element at this level gets an equal share of the width, less its left margin.
            // For example, a width of 500 with 3 elements gives (500 - 10) / 3 - 10 ≈ 153.3. With
            // zero elements the quotient is infinite, but the loop body then never runs.
            double elementWidth = (windowWidth - WindowRightPadding) / elements.Count - ElementLeftMargin;
            foreach (var element in elements)
            {
                switch (element.ElementType)
                {
                    case ElementTypes.Division:
                        BuildDivision(element, parentStack, windowWidth, onButtonClick);
                        break;
                    case ElementTypes.Button:
                        BuildButton(element, parentStack, elementWidth, onButtonClick);
                        break;
                    case ElementTypes.Input:
                        BuildTextInput(element, parentStack, elementWidth);
                        break;
                    case ElementTypes.Paragraph:
                        BuildParagraph(element, parentStack, elementWidth);
                        break;
                    // Element types with no dedicated builder are rendered as plain wrapped text.
                    default:
                        BuildParagraph(element, parentStack, elementWidth);
                        break;
                }
            }
        }

        public static void BuildDivision(WindowElement division, StackPanel parentStack, double windowWidth, RoutedEventHandler onButtonClick)
        {
            var divisionStack = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };

            // Recursion happens only when the division has children; an empty horizontal panel is
            // still added below.
            if(division.Elements.Count > 0)
            {
                // The full window width is passed down rather than this division's share, so
                // children split the whole width again among themselves.
                BuildInterface(division.Elements, divisionStack, windowWidth, onButtonClick);
            }

            parentStack.Children.Add(divisionStack);
        }

        public static void BuildParagraph(WindowElement paragraph, StackPanel parentStack, double maxWidth)
        {
            TextBlock paraBox = new TextBlock
            {
                Name = paragraph.Name,
                Text = paragraph.Value,
                Width = maxWidth,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = _elementMargin,
            };

            parentStack.Children.Add(paraBox);
        }

        public static void BuildTextInput(WindowElement textInput, StackPanel parentStack, double maxWidth)
        {
            TextBox textInputBox = new TextBox
            {
                Name = textInput.Name,
                Text = textInput.Value,
                Width = maxWidth,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = _elementMargin,
            };

            parentStack.Children.Add(textInputBox);
        }

        public static void BuildButton(WindowElement button, StackPanel parentStack, double maxWidth, RoutedEventHandler onButtonClick)
        {
            TextBlock btnContent = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = button.Value,
            };

            // A Button is used as content so that long labels wrap inside it.
            Button btn = new Button
            {
                Name = int.TryParse(button.Name, out int n) ? $"btn_{n}" : button.Name,
                Content = btnContent,
                Width = maxWidth,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = _elementMargin,
            };

            // Every button shares the one handler passed in, so the same delegate must be given to
            // ClearButtons to unsubscribe.
            btn.Click += onButtonClick;
            parentStack.Children.Add(btn);
        }

        public static void ClearButtons(StackPanel mainStack, RoutedEventHandler onButtonClick)
        {
            // Only Buttons and nested StackPanels are visited. Buttons are unsubscribed but stay
            // in the panel.
            foreach (var item in mainStack.Children)
            {
                if (item is Button btn)
                {
                    btn.Click -= onButtonClick;
                }
                else if (item is StackPanel stack)
                {
                    ClearButtons(stack, onButtonClick);
                }
            }
        }

        /// <summary>
        /// Thickness is a struct, so each control assigned this margin holds its own copy.
        /// </summary>
        private static Thickness _elementMargin = new Thickness
        {
            Left = ElementLeftMargin,
            Right = 0,
            Top = 5,
            Bottom = 5,
        };
    }
}
