/*
 * Shows a borderless wait dialog with a Cancel button while a loopback HttpListener waits for the
 * browser to be redirected back. SystemBrowser runs PerformLoginAsync on a background thread and
 * shows the dialog modally. The method opens the browser, blocks until the redirect arrives or
 * Cancel is pressed, answers with the formatted HTML page, stores a BrowserResult in Result and
 * closes the dialog. PerformLogoutAsync waits the same way but returns its result. The accept
 * callback hands the request to the waiting thread through _context, _error and the _waiter event.
 */
using IdentityModel.OidcClient.Browser;
using Serilog;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxsaLia.Identity.DesktopClientCore;

public sealed class LoginMessageBox : Form
{
    // Panels
    private readonly Label _lblTitle;

    private readonly Panel _plHeader = new Panel();

    private readonly Panel _plBody = new Panel();

    private readonly Panel _plFooter = new Panel();

    // Controls
    private readonly Label _lblMessage;

    private readonly FlowLayoutPanel _flpButtons = new FlowLayoutPanel();

    /// <summary>
    /// Created on first use with the redirect URI as its only prefix. Cancel and Destroy stop it
    /// and set it to null.
    /// </summary>
    private HttpListener _listener;

    /// <summary>
    /// Written by GetContextCallBack on a pool thread, and read by the waiting thread only after
    /// _waiter is set.
    /// </summary>
    private HttpListenerContext _context;

    private ManualResetEvent _waiter;

    /// <summary>
    /// Built from the redirect's error and error_description query values, then rethrown by the
    /// waiting thread.
    /// </summary>
    private Exception _error;

    /// <summary>
    /// Set before the dialog closes. SystemBrowser reads it after ShowDialog returns and the task
    /// completes.
    /// </summary>
    public BrowserResult Result;

    private readonly CancellationTokenSource _cancellationTokenSource = new();

    /// <summary>
    /// Private, so Create is the only way to get a dialog with its text and Cancel button.
    /// </summary>
    private LoginMessageBox()
    {
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.White;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowIcon = false;
        Width = 400; Height = 200;

        _lblTitle = new Label();
        _lblTitle.Font = new Font("Open Sans", 10, FontStyle.Bold);
        _lblTitle.Dock = DockStyle.Fill;
        _lblTitle.TextAlign = ContentAlignment.MiddleLeft;

        _lblMessage = new Label();
        _lblMessage.Font = new Font("Open Sans", 10);
        _lblMessage.Dock = DockStyle.Fill;
        _lblMessage.TextAlign = ContentAlignment.MiddleCenter;
        _lblMessage.AutoSize = false;
        _lblMessage.Padding = new Padding(0, 25, 0, 0);

        _flpButtons.FlowDirection = FlowDirection.RightToLeft;
        _flpButtons.Dock = DockStyle.Fill;

        _plHeader.Dock = DockStyle.Top;
        _plHeader.Padding = new Padding(20);
        _plHeader.Height = 60;
        _plHeader.Controls.Add(_lblTitle);

        _plBody.Dock = DockStyle.Fill;
        _plBody.Padding = new Padding(20);
        _plBody.Controls.Add(_lblMessage);

        _plFooter.Dock = DockStyle.Bottom;
        _plFooter.BackColor = Color.FromArgb(240, 240, 240);
        _plFooter.Padding = new Padding(10);
        _plFooter.Height = 60;
        _plFooter.Controls.Add(_flpButtons);

        Controls.Add(_plHeader);
        Controls.Add(_plBody);
        Controls.Add(_plFooter);
    }

    internal static LoginMessageBox Create(string message, string title = null)
    {
        LoginMessageBox box = new LoginMessageBox();
        box.Init(message, title);
        return box;
    }

    internal async Task PerformLoginAsync(BrowserOptions options, string redirectUri, string responseHtml)
    {
        var cancellationToken = _cancellationTokenSource.Token;

        if (_listener == null)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(redirectUri);
        }

        _listener.Start();

        Log.Debug("Listening on {ListenerUri}", redirectUri);

        _waiter = new ManualResetEvent(false);

        var result = _listener.BeginGetContext(GetContextCallBack, _listener);

        using (OpenBrowser(options.StartUrl))
        {
            try
            {
                // The accept's handle can fire before GetContextCallBack has stored _context or
                // _error. The second wait, on _waiter or on cancellation, guarantees one of them
                // is set.
                result.AsyncWaitHandle.WaitOne();

                // Index 0 is _waiter. Any other index means Cancel was pressed, which throws
                // OperationCanceledException and yields a UserCancel result.
                if (WaitHandle.WaitAny(new[] { _waiter, cancellationToken.WaitHandle }) != 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                if (_error != null)
                {
                    throw _error;
                }

                _waiter.Dispose();
                _waiter = null;

                // Extracts the response out of the http request.
                var authCode = _context.Request.Url.Query;

                // A bare request to the redirect root with no query gets the error page and is
                // reported as UnknownError.
                if (string.IsNullOrWhiteSpace(authCode))
                {
                    responseHtml = string.Format(responseHtml, "An errror has occured. Please try again.");

                    await SendResponseAsync(_context.Response, responseHtml, cancellationToken);

                    Result = new BrowserResult
                    {
                        ResultType = BrowserResultType.UnknownError,
                        Error = "Empty response.",
                    };
                }
                else
                {
                    responseHtml = string.Format(responseHtml, "Successfully Logged In");

                    await SendResponseAsync(_context.Response, responseHtml, cancellationToken);

                    // The raw query, including its leading '?', is handed to OidcClient as the
                    // browser response.
                    Result = new BrowserResult
                    {
                        Response = authCode,
                        ResultType = BrowserResultType.Success,
                    };
                }

                _context = null;
            }
            catch (OperationCanceledException)
            {
                Result = new BrowserResult { ResultType = BrowserResultType.UserCancel, Error = "Login cancelled." };
            }
            catch (Exception ex)
            {
                Result = new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = ex.Message };
            }
            finally
            {
                // Runs on every outcome. Invoke marshals Close to the UI thread, and closing ends
                // ShowDialog so SystemBrowser can await the task.
                Invoke(new MethodInvoker(Close));
            }
        }
    }

    /// <summary>
    /// Ignores the query and returns its result instead of setting Result. It never closes the
    /// dialog, which SystemBrowser does not show for logout. An error redirect still becomes
    /// UnknownError carrying the server's text.
    /// </summary>
    internal async Task<BrowserResult> PerformLogoutAsync(BrowserOptions options, string redirectUri, string responseHtml)
    {
        var cancellationToken = _cancellationTokenSource.Token;

        if (_listener == null)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(redirectUri);
        }

        _listener.Start();

        Log.Debug("Listening on {ListenerUri}", redirectUri);

        _waiter = new ManualResetEvent(false);

        var result = _listener.BeginGetContext(GetContextCallBack, _listener);

        using (OpenBrowser(options.StartUrl))
        {
            try
            {
                result.AsyncWaitHandle.WaitOne();

                if (WaitHandle.WaitAny(new[] { _waiter, cancellationToken.WaitHandle }) != 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                if (_error != null)
                {
                    throw _error;
                }

                _waiter.Dispose();
                _waiter = null;

                responseHtml = string.Format(responseHtml, "Successfully Logged Out");
                await SendResponseAsync(_context.Response, responseHtml, cancellationToken);

                _context = null;

                return new BrowserResult
                {
                    Response = "Successfully logged out.",
                    ResultType = BrowserResultType.Success,
                };
            }
            catch (OperationCanceledException)
            {
                return new BrowserResult { ResultType = BrowserResultType.UserCancel, Error = "Logout cancelled." };
            }
            catch (Exception ex)
            {
                return new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = ex.Message };
            }
        }
    }

    // Hit when browser redirects to localhost
    private void GetContextCallBack(IAsyncResult result)
    {
        // Runs on a pool thread when a request arrives or the listener stops. Exceptions from a
        // stopped listener are swallowed without setting _waiter, so the waiting thread is
        // released by the cancellation token.
        var listener = (HttpListener)result.AsyncState;

        try
        {
            var context = listener.EndGetContext(result);

            if (context.Request.QueryString.AllKeys.Contains("error"))
            {
                throw new Exception(
                    context.Request.QueryString["error"] +
                    Environment.NewLine +
                    context.Request.QueryString["error_description"]
                );
            }

            // Send request to main thread to process response.
            _context = context;
            // _context is assigned before the event is set, so the waiting thread never reads it
            // unset.
            _waiter.Set();
        }
        catch (ObjectDisposedException)
        {
            // This is needed because the listener is disposed when the login cancels.
        }
        catch (HttpListenerException)
        {
            // This is needed because the listener is disposed when the login cancels.
        }
        catch (Exception e)
        {
            // The server redirected back with an error: the waiting login or logout ends with it.
            _error = e;
            _waiter.Set();
        }
    }

    /// <summary>
    /// ContentLength64 is the UTF-8 byte count, not the character count: "é" counts as two. Closing
    /// the stream completes the response.
    /// </summary>
    private async Task SendResponseAsync(
        HttpListenerResponse response,
        string responseString,
        CancellationToken cancellationToken)
    {
        var buffer = Encoding.UTF8.GetBytes(responseString);
        response.StatusCode = (int)HttpStatusCode.OK;
        response.ContentType = "text/html";
        response.ContentLength64 = buffer.Length;
        var output = response.OutputStream;
        await output.WriteAsync(buffer, 0, buffer.Length, cancellationToken);
        output.Close();
    }

    /// <summary>
    /// UseShellExecute lets the OS open the URL in the default browser. The returned Process may be
    /// null, which the caller's using accepts.
    /// </summary>
    private static Process OpenBrowser(string url)
    {
        return Process.Start(new ProcessStartInfo
        {
            UseShellExecute = true,
            FileName = url,
        });
    }

    #region UI Controls

    private void Init(string message, string title)
    {
        _lblMessage.Text = message;
        _lblTitle.Text = title;
        InitButtons();
    }

    private void InitButtons()
    {
        AddButton("Cancel");
    }

    /// <summary>
    /// Cancelling first makes the later WaitAny return the token's index. Stopping the listener
    /// then ends the pending accept, which releases the first wait on its handle.
    /// </summary>
    private void ButtonClick(object sender, EventArgs e)
    {
        if (((Button)sender).Text == "Cancel")
        {
            _cancellationTokenSource.Cancel();

            if (_listener is not null)
            {
                _listener.Stop();
                _listener = null;
            }
        }
    }

    /// <summary>
    /// The footer flows right to left, so the button sits at the right edge.
    /// </summary>
    private void AddButton(string caption)
    {
        Button button = new Button();
        button.Text = caption;
        button.Font = new Font("Open Sans", 8);
        button.BackColor = Color.FromArgb(225, 225, 225);
        button.Padding = new Padding(3);
        button.Height = 30;
        button.Click += ButtonClick;
        _flpButtons.Controls.Add(button);
    }

    #endregion

    // Stops the listener and disposes the form
    internal void Destroy()
    {
        // Called by SystemBrowser after each attempt; after Cancel the listener is already null.
        if (_listener is not null)
        {
            _listener.Stop();
            _listener = null;
        }

        Dispose();
    }
}
