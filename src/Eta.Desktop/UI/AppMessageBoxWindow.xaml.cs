/*
 * Shows a themed replacement for the standard message box. The constructor fills in the caption
 * and message, picks a colour scheme and emoji badge from the icon and from keywords in the text,
 * builds the buttons for the requested MessageBoxButton layout, and wires up mouse dragging and
 * the Enter and Escape keys. Each button, each of those keys and the close button store a
 * MessageBoxResult in Result and then close the window, so callers show it modally and read Result
 * afterwards.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Eta.Desktop.UI
{
    public partial class AppMessageBoxWindow : Window
    {
        /// <summary>
        /// Stays None unless one of the handlers below sets it before closing the window.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

        /// <summary>
        /// With only a message, the defaults give a single OK button and no icon, so the appearance
        /// comes from keyword detection alone and otherwise falls back to the information scheme.
        /// </summary>
        public AppMessageBoxWindow(string message, string caption = "منظومة Aspect", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            // Must run first, because it creates the named elements used below.
            InitializeComponent();

            // Set texts
            TxtHeaderTitle.Text = caption;
            // The caption appears twice: once in the header bar and once above the message.
            TxtDialogCaption.Text = caption;
            TxtDialogMessage.Text = message;

            // Analyze type/icon to configure professional colors and border colors
            ConfigureAppearance(caption, message, icon);

            // Render buttons based on button type
            ConfigureButtons(button);

            // Position window
            if (Application.Current.MainWindow != null && Application.Current.MainWindow != this && Application.Current.MainWindow.IsVisible)
            {
                // The dialog is centred over the main window only when that window exists, is
                // visible and is not this dialog; otherwise, for example before the main window is
                // shown, it is centred on the screen.
                this.Owner = Application.Current.MainWindow;
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            this.MouseDown += (s, e) =>
            {
                // DragMove throws unless the left button is pressed, hence the check; any left
                // press that reaches this handler starts a drag.
                if (e.ChangedButton == System.Windows.Input.MouseButton.Left) this.DragMove();
            };

            this.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    // Enter accepts: it gives Yes for the two Yes/No layouts and OK for everything
                    // else, including OKCancel.
                    Result = (button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel)
                        ? MessageBoxResult.Yes
                        : MessageBoxResult.OK;
                    this.Close();
                }
                else if (e.Key == System.Windows.Input.Key.Escape)
                {
                    // Escape declines: it gives No for YesNo, which has no Cancel button, and
                    // Cancel for every other layout, including a lone OK and YesNoCancel.
                    Result = button == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;
                    this.Close();
                }
            };
        }

        /// <summary>
        /// Picks one of five schemes in a fixed priority: error, warning, success, question, then
        /// information. The first true flag wins, so an error keyword overrides a Question icon,
        /// and text matching both success and question keywords gets the success style.
        /// </summary>
        private void ConfigureAppearance(string caption, string message, MessageBoxImage icon)
        {
            // Caption and message are joined and lower-cased once, so every Contains check below
            // scans a single string.
            string searchContext = (caption + " " + message).ToLowerInvariant();

            // Stop and Hand have the same enum value as Error, so each name matches here; any of
            // the four keywords also marks an error.
            bool isError = icon == MessageBoxImage.Error || icon == MessageBoxImage.Stop || icon == MessageBoxImage.Hand ||
                           searchContext.Contains("خطأ") || searchContext.Contains("فشل") ||
                           searchContext.Contains("تعذر") || searchContext.Contains("مخالف");

            // Warning and Exclamation are one enum value; three keywords also trigger the warning
            // style.
            bool isWarning = icon == MessageBoxImage.Warning || icon == MessageBoxImage.Exclamation ||
                             searchContext.Contains("تنبيه") || searchContext.Contains("تحذير") ||
                             searchContext.Contains("انتبه");

            // Success has no icon of its own and is detected only from keywords; one of them ends
            // in a space, so it matches only where a space follows it.
            bool isSuccess = searchContext.Contains("نجاح") || searchContext.Contains("تم ") ||
                             searchContext.Contains("بنجاح") || searchContext.Contains("مؤكد") ||
                             searchContext.Contains("صالح");

            bool isQuestion = icon == MessageBoxImage.Question || searchContext.Contains("تأكيد") ||
                              searchContext.Contains("هل أنت متأكد") || searchContext.Contains("هل تريد");

            if (isError)
            {
                // Each branch sets the same five properties: badge fill, badge border colour, a
                // 1-unit border, the emoji glyph and the caption colour.
                IconBadgeBorder.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                IconBadgeBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(254, 202, 202));
                IconBadgeBorder.BorderThickness = new Thickness(1);
                TxtStatusIcon.Text = "❌";
                TxtDialogCaption.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            }
            else if (isWarning)
            {
                IconBadgeBorder.Background = new SolidColorBrush(Color.FromRgb(254, 243, 199));
                IconBadgeBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(253, 230, 138));
                IconBadgeBorder.BorderThickness = new Thickness(1);
                TxtStatusIcon.Text = "⚠️";
                TxtDialogCaption.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));  // amber-700
            }
            else if (isSuccess)
            {
                IconBadgeBorder.Background = new SolidColorBrush(Color.FromRgb(220, 252, 231));
                IconBadgeBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(187, 247, 208));
                IconBadgeBorder.BorderThickness = new Thickness(1);
                TxtStatusIcon.Text = "✅";
                TxtDialogCaption.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
            }
            else if (isQuestion)
            {
                IconBadgeBorder.Background = new SolidColorBrush(Color.FromRgb(238, 242, 255)); // indigo-50
                IconBadgeBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(199, 210, 254));
                IconBadgeBorder.BorderThickness = new Thickness(1);
                TxtStatusIcon.Text = "❓";
                TxtDialogCaption.Foreground = new SolidColorBrush(Color.FromRgb(67, 56, 202));
            }
            else // Default Information
            {
                IconBadgeBorder.Background = new SolidColorBrush(Color.FromRgb(224, 242, 254));
                IconBadgeBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(186, 230, 253));
                IconBadgeBorder.BorderThickness = new Thickness(1);
                TxtStatusIcon.Text = "ℹ️";
                TxtDialogCaption.Foreground = new SolidColorBrush(Color.FromRgb(2, 132, 199));
            }
        }

        /// <summary>
        /// Clears the panel and then adds buttons in display order, with the first one as the
        /// primary button. A value outside the four cases leaves the panel empty, so the window can
        /// then be dismissed only by the close button, Enter or Escape.
        /// </summary>
        private void ConfigureButtons(MessageBoxButton button)
        {
            ButtonsPanel.Children.Clear();

            switch (button)
            {
                case MessageBoxButton.OK:
                    AddButton("حسناً 👍", MessageBoxResult.OK, true);
                    break;

                case MessageBoxButton.OKCancel:
                    AddButton("موافق", MessageBoxResult.OK, true);
                    AddButton("إلغاء", MessageBoxResult.Cancel, false);
                    break;

                case MessageBoxButton.YesNo:
                    AddButton("نعم", MessageBoxResult.Yes, true);
                    AddButton("لا", MessageBoxResult.No, false);
                    break;

                case MessageBoxButton.YesNoCancel:
                    AddButton("نعم", MessageBoxResult.Yes, true);
                    AddButton("لا", MessageBoxResult.No, false);
                    AddButton("إلغاء", MessageBoxResult.Cancel, false);
                    break;
            }
        }

        /// <summary>
        /// Builds one button whose click stores resultValue in Result and closes the window; the
        /// 10-unit right margin spaces out consecutive buttons.
        /// </summary>
        private void AddButton(string text, MessageBoxResult resultValue, bool isPrimary)
        {
            var btn = new System.Windows.Controls.Button
            {
                Content = text,
                Height = 36,
                Padding = new Thickness(22, 0, 22, 0),
                Margin = new Thickness(0, 0, 10, 0),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand
            };

            if (isPrimary)
            {
                // PrimaryBrush must be defined in the application resources, because FindResource
                // throws when the key is not found.
                btn.Background = (Brush)Application.Current.FindResource("PrimaryBrush");
                btn.Foreground = Brushes.White;
            }
            else
            {
                btn.Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)); // slate-100
                btn.Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)); // slate-700
                btn.BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)); // slate-300
                btn.BorderThickness = new Thickness(1);
            }

            // Capture click
            btn.Click += (s, e) =>
            {
                // Each lambda captures its own resultValue, so every button reports its own
                // result.
                Result = resultValue;
                this.Close();
            };

            ButtonsPanel.Children.Add(btn);
        }

        /// <summary>
        /// The close button always gives Cancel, whereas Escape gives No in the YesNo layout.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            this.Close();
        }
    }
}
