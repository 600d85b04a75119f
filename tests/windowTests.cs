/*
 * The dialog's jobs, in this process through the real form: created and run as Main does, and
 * driven only through its own controls. The in-process windows share the run's HOME, so each test
 * starts with no cache, and http_proxy points at the test's stand-in.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Runs downloadWindow on a UI thread of its own, as Main does, while the test thread reads and
/// uses its controls through Invoke.
/// </summary>
internal sealed class windowDriver : IDisposable {
    /// <summary>
    /// A scratch folder that exists, used as the window's bin folder.
    /// </summary>
    internal readonly string binFolder = testSupport.scratch();
    /// <summary>
    /// The cache under this test process's own HOME, which every in-process window shares.
    /// </summary>
    internal readonly string cache = testSupport.cacheFolder(testSupport.runHome);
    private Thread thread;
    private downloadWindow window;

    internal windowDriver() {
        // Removing the cache gives each test a start with no cached runtime or part file.
        if (Directory.Exists(cache)) {
            Directory.Delete(cache, true);
        }
    }

    /// <summary>
    /// Shows the window and returns once it is shown, which starts its first run.
    /// </summary>
    internal void show(string proxy) {
        // The window reads http_proxy in this process, so it is set here, where null removes it;
        // Dispose clears it again.
        Environment.SetEnvironmentVariable("http_proxy", proxy);
        ManualResetEventSlim shown = new ManualResetEventSlim();
        // The window is created, and window is assigned, on this thread before it is shown, so ui
        // calls made after show returns see it.
        thread = new Thread(delegate() {
            window = new downloadWindow(binFolder, false);
            window.Shown += delegate { shown.Set(); };
            // Application.Run blocks until the form closes, so the thread ending is what closed()
            // waits for.
            Application.Run(window);
        }) { IsBackground = true };
        // Windows Forms needs its UI thread in a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(shown.Wait(60000), "the window wasn't shown");
    }

    internal T ui<T>(Func<downloadWindow, T> read) {
        // Invoke runs the delegate on the UI thread and returns its result as an object, hence the
        // cast.
        return (T)window.Invoke(read, window);
    }

    internal void ui(Action<downloadWindow> act) {
        window.Invoke(act, window);
    }

    /// <summary>
    /// Polls every 50 ms, running each check on the UI thread, and fails the test after two
    /// minutes.
    /// </summary>
    internal void waitFor(Func<downloadWindow, bool> condition) {
        Stopwatch timer = Stopwatch.StartNew();
        while (!ui(condition)) {
            Assert.True(timer.Elapsed.TotalMinutes < 2, "the window never reached the state the test waits for");
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Mono's LinkLabel leaves IButtonControl.PerformClick empty, so the link gets a real mouse
    /// click on the display, through xdotool, and the test waits for the panel to follow.
    /// </summary>
    internal void clickAdvancedToggle() {
        // The panel's state is read first so the wait below can tell that the click flipped it.
        bool expanded = ui(delegate(downloadWindow form) { return advancedPanel(form).Visible; });
        // A point 8 pixels into the link, turned into screen coordinates for xdotool.
        Point point = ui(delegate(downloadWindow form) { return advancedToggle(form).PointToScreen(new Point(8, 8)); });
        using (Process xdotool = Process.Start("xdotool", "mousemove " + point.X + " " + point.Y + " click 1")) {
            xdotool.WaitForExit();
        }
        waitFor(delegate(downloadWindow form) { return advancedPanel(form).Visible != expanded; });
    }

    internal bool closed() {
        // True when the UI thread ends within two minutes, which means the form has closed.
        return thread.Join(120000);
    }

    /// <summary>
    /// Read straight from the window, without Invoke; the callers use it once the window is closed
    /// or its run has ended.
    /// </summary>
    internal int exitCode { get { return window.exitCode; } }

    /// <summary>
    /// The controls are found by their position in the Controls collections, so these indexes must
    /// follow any change to the form's layout.
    /// </summary>
    internal static Label statusLabel(downloadWindow form) { return (Label)form.Controls[0]; }
    internal static ProgressBar progressBar(downloadWindow form) { return (ProgressBar)form.Controls[1]; }
    internal static LinkLabel advancedToggle(downloadWindow form) { return (LinkLabel)form.Controls[3]; }
    internal static Panel advancedPanel(downloadWindow form) { return (Panel)form.Controls[4]; }
    internal static Button startButton(downloadWindow form) { return (Button)form.Controls[5]; }
    internal static Button cancelButton(downloadWindow form) { return (Button)form.Controls[6]; }
    internal static ComboBox sourceSelector(downloadWindow form) { return (ComboBox)advancedPanel(form).Controls[1]; }
    internal static ComboBox proxySelector(downloadWindow form) { return (ComboBox)advancedPanel(form).Controls[3]; }
    internal static TextBox sourceAddressBox(downloadWindow form) { return (TextBox)advancedPanel(form).Controls[5]; }

    /// <summary>
    /// A window that is still open is closed as by its close box, which stops a run first.
    /// </summary>
    public void Dispose() {
        if (thread != null && thread.IsAlive) {
            try {
                // BeginInvoke posts the close without waiting for the UI thread. The exception is
                // ignored in case the form's handle is already gone.
                window.BeginInvoke((Action)window.Close);
            } catch (InvalidOperationException) {
            }
            thread.Join(120000);
        }
        // Clearing http_proxy keeps the next test's window from using this test's proxy.
        Environment.SetEnvironmentVariable("http_proxy", null);
    }
}

public class windowTests {
    /// <summary>
    /// Shows the window with the stand-in serving the archive, and waits until bytes arrive.
    /// </summary>
    private static void showDownloading(downloadHostRun host, windowDriver window) {
        File.Copy(testSupport.archiveFile, Path.Combine(host.folder, "bun-windows-x64.zip"));
        window.show(host.proxy);
        // A progress value above zero shows the download has started before the test acts on the
        // window.
        window.waitFor(delegate(downloadWindow form) { return windowDriver.progressBar(form).Value > 0; });
    }

    [Fact]
    public void startsByItselfInstallsAndCloses() {
        using (windowDriver window = new windowDriver()) {
            // With the runtime in the cache and no proxy, the window must install, close by itself
            // and set exit code 0.
            Directory.CreateDirectory(window.cache);
            File.Copy(testSupport.runtimeFile, Path.Combine(window.cache, "bun.exe"));
            window.show(null);
            Assert.True(window.closed());
            Assert.Equal(0, window.exitCode);
            Assert.Equal(runtimeConfig.binaryDigest, testSupport.sha256(Path.Combine(window.binFolder, "bun.exe")));
        }
    }

    [Fact]
    public void showsTheFailureAndRetries() {
        // The host's folder is empty, so every route gets a 404 and the run fails.
        using (downloadHostRun host = new downloadHostRun(0))
        using (windowDriver window = new windowDriver()) {
            window.show(host.proxy);
            window.waitFor(delegate(downloadWindow form) { return windowDriver.startButton(form).Text == "重试"; });
            Assert.Equal("所有下载线路均未成功，请重试。", window.ui(delegate(downloadWindow form) { return windowDriver.statusLabel(form).Text; }));
            // The exit code is already 1 while the window is still open, showing the failure.
            Assert.Equal(1, window.exitCode);
            int requests = host.seen.Length;
            Assert.Equal("暂停下载", window.ui(delegate(downloadWindow form) {
                // Clicking retry starts a new run at once: the button switches to its pause text,
                // and new requests reach the host.
                windowDriver.startButton(form).PerformClick();
                return windowDriver.startButton(form).Text;
            }));
            window.waitFor(delegate(downloadWindow form) { return windowDriver.startButton(form).Text == "重试"; });
            Assert.True(host.seen.Length > requests);
        }
    }

    [Fact]
    public void pausesKeepsThePartFileContinuesFromItAndCancels() {
        // At 4,000,000 bytes per second, an archive of the pinned 54,731,706 bytes takes about 14
        // seconds, long enough to pause, close or change settings mid-run.
        using (downloadHostRun host = new downloadHostRun(4000000))
        using (windowDriver window = new windowDriver()) {
            showDownloading(host, window);
            window.ui(delegate(downloadWindow form) { windowDriver.startButton(form).PerformClick(); });
            window.waitFor(delegate(downloadWindow form) { return windowDriver.startButton(form).Text == "继续下载"; });
            Assert.Equal("下载已暂停。", window.ui(delegate(downloadWindow form) { return windowDriver.statusLabel(form).Text; }));
            // Pausing must keep the part file with the bytes received so far.
            long kept = new FileInfo(Path.Combine(window.cache, "bun.zip.part")).Length;
            Assert.True(kept > 0);
            window.ui(delegate(downloadWindow form) { windowDriver.startButton(form).PerformClick(); });
            // The $ anchors the request to an open-ended range from exactly the kept length,
            // showing that continuing resumes from the part file.
            host.waitFor("; range=bytes=" + kept + "-$");
            window.ui(delegate(downloadWindow form) { windowDriver.cancelButton(form).PerformClick(); });
            Assert.True(window.closed());
            // Cancelling during a run closes the window with exit code 2.
            Assert.Equal(2, window.exitCode);
        }
    }

    [Fact]
    public void theCloseBoxDuringARunClosesWithExitCodeTwo() {
        using (downloadHostRun host = new downloadHostRun(4000000))
        using (windowDriver window = new windowDriver()) {
            showDownloading(host, window);
            window.ui(delegate(downloadWindow form) { form.Close(); });
            Assert.True(window.closed());
            Assert.Equal(2, window.exitCode);
        }
    }

    [Fact]
    public void advancedSettingsChooseACustomAddressAndDirectMode() {
        using (downloadHostRun host = new downloadHostRun(4000000))
        using (windowDriver window = new windowDriver()) {
            string served = Path.Combine(host.folder, "bun-windows-x64.zip");
            File.Copy(testSupport.archiveFile, served);
            window.show(host.proxy);
            Func<downloadWindow, int> clientHeight = delegate(downloadWindow form) { return form.ClientSize.Height; };
            int height = window.ui(clientHeight);
            window.clickAdvancedToggle();
            // Opening the advanced panel makes the client area 272 pixels taller, and closing it
            // restores the height. The third click leaves it open for the steps below.
            Assert.Equal(height + 272, window.ui(clientHeight));
            window.clickAdvancedToggle();
            Assert.Equal(height, window.ui(clientHeight));
            window.clickAdvancedToggle();

            // Choosing the custom entry during the run unlocks and empties the box and pauses.
            Assert.Equal("", window.ui(delegate(downloadWindow form) {
                // The index one past the last catalog address selects the custom-address entry.
                windowDriver.sourceSelector(form).SelectedIndex = runtimeConfig.sourceAddresses.Length;
                Assert.False(windowDriver.sourceAddressBox(form).ReadOnly);
                return windowDriver.sourceAddressBox(form).Text;
            }));
            window.waitFor(delegate(downloadWindow form) { return windowDriver.startButton(form).Text == "继续下载"; });
            // After the rename no catalog route finds the file, so only the custom address can
            // serve it.
            File.Move(served, Path.Combine(host.folder, "bunCustom.zip"));

            string address = "https://localhost:" + host.httpsPort + "/files/bunCustom.zip";
            // An empty address and one using http instead of https must both be refused, leaving
            // the window paused.
            foreach (string wrong in new[] { "", "http://localhost:" + host.httpsPort + "/files/bunCustom.zip" }) {
                Assert.Equal("下载地址有误，请在高级设置中修改。 继续下载", window.ui(delegate(downloadWindow form) {
                    windowDriver.sourceAddressBox(form).Text = wrong;
                    windowDriver.startButton(form).PerformClick();
                    return windowDriver.statusLabel(form).Text + " " + windowDriver.startButton(form).Text;
                }));
            }
            Assert.Equal("暂停下载", window.ui(delegate(downloadWindow form) {
                windowDriver.sourceAddressBox(form).Text = address;
                // Index 1 is the proxy choice that the log below must record as direct mode, so
                // the request goes straight to the HTTPS port rather than through the proxy.
                windowDriver.proxySelector(form).SelectedIndex = 1;
                windowDriver.startButton(form).PerformClick();
                return windowDriver.startButton(form).Text;
            }));
            // The host name localhost and the empty range show the custom address was fetched
            // directly from the start.
            host.waitFor("^GET /files/bunCustom.zip HTTP/1.1; host=localhost; range=$");
            Assert.Contains("preferredMode=direct", File.ReadAllText(Path.Combine(window.cache, "download.log")));
        }
    }
}
