/*
 * Shows the forms the server sends and drives one client session. The constructor subscribes
 * handlers to a new GrpcClientService and starts an auth-parameters request in the background.
 * ShowWindow commands rebuild MainStack from the server's elements and keep the form model in
 * _currentWindow. Button clicks copy TextBox text into that model, start a session from the auth
 * form, and send window events back. Every shutdown path unsubscribes the handlers, disposes the
 * service and sets it to null, so later code sees no service and sends nothing.
 */
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaraClient.Common.Models;
using ZaraClient.Common.Services;
using ZaraGrpcClient;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Extensions.DependencyInjection;
using TestToirWindowClient.Services;
using Newtonsoft.Json;

namespace TestToirWindowClient
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        private readonly ILogger<MainWindow> _logger;
        /// <summary>
        /// Not readonly because it is set to null once released; null means no further requests are
        /// sent.
        /// </summary>
        private GrpcClientService _service;
        private readonly AppConfig _settings;
        /// <summary>
        /// The last form shown. FillInputValues writes the typed values into this model's inputs.
        /// </summary>
        private WindowModel? _currentWindow;

        /// <summary>
        /// Compared with _currentWindow.Name to tell whether a click came from the login form.
        /// </summary>
        private const string AuthWindowName = "AuthWindow";

        public MainWindow(ILogger<MainWindow> logger, AppConfig settings)
        {
            _logger = logger;
            _settings = settings;

            logger.LogInformation("Started");

            InitializeComponent();

            _service = App.ServiceProvider.GetRequiredService<GrpcClientService>();
            InitClientService(_service);

            // The handlers are attached just above, before the request starts, so no early event
            // is missed; Task.Run keeps the request off the UI thread.
            Task.Run(_service.SendAuthParamsRequest);
        }

        /// <summary>
        /// Unsubscribes before disposing so no handler runs against a disposed service. Setting the
        /// field to null makes Window_Closing, which Close triggers, return at once instead of
        /// sending a second session close.
        /// </summary>
        private void CloseWindow()
        {
            ReleaseClientService(_service);

            _service?.Dispose();
            _service = null;

            Close();
        }

        /// <summary>
        /// InitClientService and ReleaseClientService must list the same events so that every
        /// subscription is removed again.
        /// </summary>
        private void InitClientService(GrpcClientService service)
        {
            if (service is null)
                return;

            service.OnMessage += Service_OnMessage;
            service.OnSessionClosed += Service_OnSessionClosed;
            service.OnDeviceCommand += Service_OnDeviceCommand;
            service.OnWindowCommand += Service_OnWindowCommand;
            service.OnLoggingStarted += Service_OnLoggingStarted;
            service.OnStreamConnected += Service_OnStreamConnected;
            service.OnStreamDisconnecting += Service_OnStreamDisconnecting;
            service.OnStreamDisconnected += Service_OnStreamDisconnected;
            service.OnStreamFatalError += Service_OnStreamFatalError;
            service.OnOperationEvent += Service_OnOperationEvent;
        }

        private void ReleaseClientService(GrpcClientService service)
        {
            if (service is null)
                return;

            service.OnMessage -= Service_OnMessage;
            service.OnSessionClosed -= Service_OnSessionClosed;
            service.OnDeviceCommand -= Service_OnDeviceCommand;
            service.OnWindowCommand -= Service_OnWindowCommand;
            service.OnLoggingStarted -= Service_OnLoggingStarted;
            service.OnStreamConnected -= Service_OnStreamConnected;
            service.OnStreamDisconnecting -= Service_OnStreamDisconnecting;
            service.OnStreamDisconnected -= Service_OnStreamDisconnected;
            service.OnStreamFatalError -= Service_OnStreamFatalError;
            service.OnOperationEvent -= Service_OnOperationEvent;
        }

        private void Service_OnOperationEvent(object _, string e)
        {
            _logger.LogError(e);
            MessageBox.Show(e, "Ошибка");
        }

        /// <summary>
        /// A fatal stream error ends the window after the user has seen the message.
        /// </summary>
        private void Service_OnStreamFatalError(object _, string e)
        {
            _logger.LogCritical(e);
            MessageBox.Show(e, "Критическая ошибка");

            CloseWindow();
        }

        /// <summary>
        /// When the server disconnects, the window closes. This is also how an exit that was sent
        /// as a session close request finally closes the window.
        /// </summary>
        private void Service_OnStreamDisconnected(object _, string e)
        {
            _logger.LogDebug(e);
            MessageBox.Show("Сервер закрыл соединение");

            CloseWindow();
        }

        private void Service_OnStreamDisconnecting(object _, string e)
        {
            _logger.LogDebug(e);
            _logger.LogDebug($"Начат процесс завершения сессии." + Environment.NewLine);
        }

        private void Service_OnStreamConnected(object _, string e)
        {
            _logger.LogDebug(e);
        }

        private void Service_OnLoggingStarted(object _, string e)
        {
            _logger.LogDebug(e);
        }

        /// <summary>
        /// The form model is stored before the UI rebuild. Dispatcher.Invoke moves the control
        /// changes onto the UI thread; ClearWindow runs first so the old buttons lose their click
        /// handler and the old controls are removed before the new ones are built at MainStack's
        /// current width.
        /// </summary>
        private void Service_OnWindowCommand(object _, WindowCommand e)
        {
            switch (e.CommandType)
            {
                case WindowCommandTypes.ShowWindow:
                    {
                        _currentWindow = WindowService.GetModel(e);

                        Dispatcher.Invoke(() =>
                        {
                            Title = e.Header;

                            ClearWindow();

                            WindowBuilder.BuildInterface(e.Elements, MainStack, MainStack.ActualWidth, Window_OnButtonClick);
                        });
                    }
                    break;
                // HideWindow and CloseWindow are accepted but do nothing.
                case WindowCommandTypes.HideWindow:
                    break;
                case WindowCommandTypes.CloseWindow:
                    break;
                // The target is the first Button element in the command. If the command has none,
                // the submit button of the current form is used. For example, a command with no
                // elements on a form whose submit button is okButton clicks okButton.
                case WindowCommandTypes.ClickButton:
                    {
                        var btnName = e.Elements.FirstOrDefault(element => element.ElementType == ElementTypes.Button)?.Name;

                        string? name;

                        if (string.IsNullOrWhiteSpace(btnName))
                            name = _currentWindow?.Buttons.FirstOrDefault(btn => btn.IsSubmit)?.Name;
                        else
                            name = btnName;

                        if (string.IsNullOrWhiteSpace(name))
                        {
                            _logger.LogWarning("Не найдена кнопка для команды {0}!", JsonConvert.SerializeObject(e));
                            return;
                        }

                        // FindLogicalNode looks up the control by Name (a numeric name N is btn_N, as
                        // WindowBuilder names it). Raising ClickEvent runs
                        // Window_OnButtonClick just as a real click would, so the same
                        // fill-and-send path is followed.
                        if (LogicalTreeHelper.FindLogicalNode(MainStack, int.TryParse(name, out var number) ? $"btn_{number}" : name) is Button btn)
                            btn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        else
                            _logger.LogWarning("Кнопка с названием {0} в окне не найдена!", name);
                    }
                    break;
            }
        }


        private void Service_OnDeviceCommand(object _, DeviceCommand e)
        {
            _logger.LogDebug($"Получена команда открытия окна {e.CommandType}");
        }

        /// <summary>
        /// Releases the service but keeps the window open. With _service null, button clicks send
        /// nothing, and the exit button closes the window directly.
        /// </summary>
        private void Service_OnSessionClosed(object _, ServerResponse e)
        {
            _logger.LogDebug($"Сервер закрыл сессию");

            MessageBox.Show("Service_OnSessionClosed", "Close");

            ReleaseClientService(_service);

            _service?.Dispose();
            _service = null;
        }

        private void Service_OnMessage(object _, ServerResponse e)
        {
            _logger.LogDebug("Поступило сообщение журнала: {log}", e.Message);
        }

        /// <summary>
        /// async void because it is an event handler, so exceptions after an await are not returned
        /// to any caller.
        /// </summary>
        private async void Window_OnButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                // viewModel holds only the clicked button. Input values are added only when that
                // button is a submit button.
                var viewModel = FillInputValues(btn);

                if (_currentWindow!.Name == AuthWindowName && viewModel?.Buttons.First().IsSubmit == true)
                {
                    var login = viewModel.Inputs.First(x => x.Name == "loginInput").Value;
                    var password = viewModel.Inputs.First(x => x.Name == "passwordInput").Value;

                    // A non-empty result means the session opened, and the connection processing
                    // starts. A null or empty result shows the wrong-login message and the form
                    // stays.
                    var result = await _service.InitSession(login, password, _settings.AssistantNumber);
                    if (!string.IsNullOrEmpty(result))
                    {
                        _service.ProcessConnectionTask();
                    }
                    else
                    {
                        MessageBox.Show("Не правильный логин и(или) пароль. Попробуйте снова.", "Ошибка авторизации");
                    }
                }

                // Closes at once when there is no service or its session is already closed.
                // Because of the != false check, a null service also counts as closed. Otherwise
                // only a close request is sent, and the window closes later on the disconnect
                // event. Any other button, including the login submit after InitSession, is sent
                // as a window event.
                if (btn.Name == "exitButton")
                {
                    if (_service?.SessionClosed != false)
                    {
                        MessageBox.Show("До свидания");
                        _logger.LogDebug("Выход из программы по нажатию кнопки в интерфейсе");

                        CloseWindow();
                    }
                    else
                        _service?.SendSessionClose();
                }
                else if (_service is not null)
                    await _service.SendWindowEvent(WindowService.GetCommand(viewModel));
            }
        }

        /// <summary>
        /// While the session is still open, this only sends a close request and leaves the service
        /// subscribed. After CloseWindow the field is already null, so this returns at once.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_service is null)
                return;

            if (!_service.SessionClosed)
                _service?.SendSessionClose();
            else
            {
                //Release subscriptions
                ReleaseClientService(_service);

                _service?.Dispose();
                _service = null;
            }
        }

        private void ClearWindow()
        {
            // WindowBuilder.ClearButtons is called before the children are removed, and it
            // receives the same click handler that was passed when the buttons were built.
            WindowBuilder.ClearButtons(MainStack, Window_OnButtonClick);

            MainStack.Children.Clear();
        }

        /// <summary>
        /// A model button whose name is numeric matches a control named btn_ plus that number, so
        /// model 3 matches control btn_3; other names must match exactly. The inputs are filled in
        /// place on _currentWindow, so result.Inputs refers to the same objects.
        /// </summary>
        private WindowModel? FillInputValues(Button btn)
        {
            var currentButton = _currentWindow?.Buttons.FirstOrDefault(x =>
            {
                if (int.TryParse(x.Name, out var btnNumber))
                    return $"btn_{btnNumber}" == btn.Name;
                else
                    return x.Name == btn.Name;
            });

            var result = new WindowModel
            {
                Name = _currentWindow.Name,
                Buttons = [currentButton],
            };

            if (currentButton?.IsSubmit != true)
                return result;

            FillInputValues(MainStack);

            result.Inputs = _currentWindow?.Inputs;

            return result;
        }

        /// <summary>
        /// Recurses only into nested StackPanels, so TextBoxes inside other containers are not
        /// read. TextBoxes with no input of the same name are skipped.
        /// </summary>
        private void FillInputValues(StackPanel panel)
        {
            foreach (var element in panel.Children)
            {
                if (element is TextBox box)
                {
                    var input = _currentWindow?.Inputs?.Find(x => x.Name == box.Name);

                    if (input is not null)
                        input.Value = box.Text;
                }
                else if (element is StackPanel nestedPanel)
                    FillInputValues(nestedPanel);
            }
        }
    }
}
