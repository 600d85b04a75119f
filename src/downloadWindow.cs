/*
 * Gets a pinned runtime executable into the app folder, reusing verified copies in a per-user
 * cache, resuming partial downloads and checking every file against a fixed size and SHA-256. The
 * form's UI handlers start prepareRuntime on a pool task. The worker reports back only through
 * BeginInvoke, and the UI stops it by setting cancelled and aborting live requests. When no
 * verified archive is cached, every address is paired with both proxy modes. Each pair gets a
 * short timed probe, and the routes are then tried best first. Results are exposed through
 * exitCode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// One class holds both the dialog and the worker logic; fields read by both threads (cancelled,
/// activeRequest, probesStopped) are volatile, and the rest are touched only on the UI thread or
/// under probeLock/logLock.
/// </summary>
internal sealed class downloadWindow : Form {
    /// <summary>
    /// Expected SHA-256 of the archive as hex text; fileMatches compares it to the computed hash
    /// ignoring case.
    /// </summary>
    private const string archiveDigest = runtimeConfig.archiveDigest;
    /// <summary>
    /// Expected SHA-256 of the extracted executable, checked for the cache copy, temporary copies
    /// and the published target.
    /// </summary>
    private const string binaryDigest = runtimeConfig.binaryDigest;
    /// <summary>
    /// Exact archive length in bytes; probe and resume responses are rejected when their reported
    /// total differs, and the progress per-mille is computed against it.
    /// </summary>
    private const long archiveSize = runtimeConfig.archiveSize;
    /// <summary>
    /// Exact executable length in bytes; both the ZIP entry's declared length and the bytes
    /// actually extracted must equal it.
    /// </summary>
    private const long binarySize = runtimeConfig.binarySize;
    /// <summary>
    /// Header text put first in every string routed to showTechnical.
    /// </summary>
    private const string runtimeDescription = "运行时：Bun 1.4.4 · Windows x64\r\n完整性校验：SHA-256";
    /// <summary>
    /// Folder that receives bun.exe; prepareRuntime fails if it does not already exist.
    /// </summary>
    private readonly string targetDirectory;
    /// <summary>
    /// Per-user cache shared by all processes; it holds the archive, .part files, the extracted
    /// executable and download.log, and is only written while the named mutex is held.
    /// </summary>
    private readonly string cacheDirectory;
    private readonly bool quietMode;
    private readonly Label statusLabel;
    private readonly Label detailLabel;
    private readonly ProgressBar progressBar;
    private readonly ComboBox sourceSelector;
    private readonly TextBox sourceAddressBox;
    private readonly ComboBox proxySelector;
    private readonly Button startButton;
    private readonly Panel advancedPanel;
    private readonly LinkLabel advancedToggle;
    private readonly TextBox technicalDetails;
    /// <summary>
    /// Whether advancedPanel is shown; showTechnical writes to the text box only when this is true.
    /// </summary>
    private bool advancedExpanded;
    /// <summary>
    /// Latest text intended for technicalDetails, kept even when the box is hidden or focused so it
    /// can be applied later.
    /// </summary>
    private string latestTechnical = "";
    private readonly Button cancelButton;
    /// <summary>
    /// Set by requestStop on the UI thread and polled by throwIfCancelled on the worker; only
    /// startDownload clears it.
    /// </summary>
    private volatile bool cancelled;
    /// <summary>
    /// The current main download request, published so requestStop can abort a blocking GetResponse
    /// or Read from the UI thread.
    /// </summary>
    private volatile HttpWebRequest activeRequest;
    /// <summary>
    /// Guards probeRequests, peakProbeRequests and the shared failure slot in selectRoutes.
    /// </summary>
    private readonly object probeLock = new object();
    /// <summary>
    /// In-flight probe requests, registered so stopProbes can abort every one of them at once.
    /// </summary>
    private readonly HashSet<HttpWebRequest> probeRequests = new HashSet<HttpWebRequest>();
    /// <summary>
    /// Ends the probe stage; set by stopProbes and reset at the start of selectRoutes.
    /// </summary>
    private volatile bool probesStopped;
    private int peakProbeRequests;
    /// <summary>
    /// True from startDownload until the worker's completion callback runs; decides whether the
    /// start button pauses or starts.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set once by requestStop(true) and never cleared; it blocks new starts and makes the
    /// completion callback close the form.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Incremented per run so queued progress callbacks from an earlier run can recognise
    /// themselves as stale.
    /// </summary>
    private int attemptNumber;
    /// <summary>
    /// Serialises appends to the log file between the worker and probe threads of this process.
    /// </summary>
    private readonly object logLock = new object();
    /// <summary>
    /// Outcome code: 0 after success, 1 after failure, and left at or reset to 2 when the window is
    /// closed or cancelled.
    /// </summary>
    public int exitCode = 2;

    public downloadWindow(string directory, bool quiet) {
        quietMode = quiet;
        targetDirectory = directory;
        // The cache path includes the runtime build and platform, so files for a different pinned
        // build never land in the same folder.
        cacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "local.ralvolix.desktop",
            "runtime",
            "bun",
            runtimeConfig.version,
            "windowsx64");
        SuspendLayout();
        DoubleBuffered = true;
        ResizeRedraw = true;
        Text = "必要运行时下载";
        Font = new Font("Microsoft YaHei UI", 9f);
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Height without the advanced panel; toggleAdvanced adds or removes the panel's 272
        // pixels.
        ClientSize = new Size(640, 266);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        statusLabel = new Label { Left = 24, Top = 24, Width = 592, Height = 28, Text = "正在准备下载必要组件…" };
        // A range of 0..1000 lets updateProgress show per-mille of archiveSize; the marquee style
        // is used while nothing measurable is happening.
        progressBar = new ProgressBar {
            Left = 24,
            Top = 76,
            Width = 592,
            Height = 22,
            Minimum = 0,
            Maximum = 1000,
            Style = ProgressBarStyle.Continuous,
            MarqueeAnimationSpeed = 30
        };
        // With archiveSize 54731706 this shows 54.73 rounded up, that is 55 MB.
        detailLabel = new Label {
            Left = 24,
            Top = 112,
            Width = 592,
            Height = 42,
            Text = "需要下载约 " + Math.Ceiling(archiveSize / 1000000.0).ToString("F0") + " MB，完成后会自动继续。"
        };
        advancedToggle = new LinkLabel {
            Left = 24,
            Top = 166,
            Width = 160,
            Height = 28,
            Text = "高级设置（可选）",
            LinkBehavior = LinkBehavior.HoverUnderline,
            LinkColor = SystemColors.HotTrack,
            TabIndex = 2,
            AccessibleName = "高级设置",
            AccessibleDescription = "已折叠，可展开下载源和网络设置"
        };
        // Hidden at first; its Height is the amount toggleAdvanced adds to or removes from the
        // client area.
        advancedPanel = new Panel { Left = 24, Top = 200, Width = 592, Height = 272, Visible = false, TabIndex = 3 };
        Label sourceLabel = new Label { Left = 0, Top = 0, Width = 72, Height = 24, Text = "首选来源", TextAlign = ContentAlignment.MiddleLeft };
        sourceSelector = new ComboBox { Left = 80, Top = 0, Width = 512, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "下载源", TabIndex = 0 };
        // sourceNames and sourceAddresses are used as parallel arrays by index; the custom entry
        // added next sits at index sourceAddresses.Length.
        sourceSelector.Items.AddRange(runtimeConfig.sourceNames);
        sourceSelector.Items.Add("自定义 HTTPS 地址");
        sourceSelector.SelectedIndex = 0;
        Label proxyLabel = new Label { Left = 0, Top = 40, Width = 72, Height = 24, Text = "首选网络", TextAlign = ContentAlignment.MiddleLeft };
        proxySelector = new ComboBox { Left = 80, Top = 40, Width = 512, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "首选网络", TabIndex = 1 };
        proxySelector.Items.AddRange(new object[] { "优先使用系统代理 / PAC", "优先直连" });
        proxySelector.SelectedIndex = 0;
        Label sourceAddressLabel = new Label { Left = 0, Top = 80, Width = 72, Height = 24, Text = "源地址", TextAlign = ContentAlignment.MiddleLeft };
        // Starts read-only with the first catalog address, matching SelectedIndex 0.
        sourceAddressBox = new TextBox { Left = 80, Top = 80, Width = 512, Text = runtimeConfig.sourceAddresses[0], ReadOnly = true, AccessibleName = "运行时包 HTTPS 地址", TabIndex = 2 };
        technicalDetails = new TextBox {
            Left = 0,
            Top = 120,
            Width = 592,
            Height = 140,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Text = runtimeDescription + "\r\n日志：" + Path.Combine(cacheDirectory, "download.log"),
            AccessibleName = "运行时详细信息",
            TabIndex = 3
        };
        // Seeds the cached text so a later expansion shows the same content.
        latestTechnical = technicalDetails.Text;
        // While the box has focus showTechnical leaves it alone, so this re-applies whatever
        // arrived in the meantime.
        technicalDetails.LostFocus += delegate { showTechnical(latestTechnical); };
        advancedPanel.Controls.AddRange(new Control[] { sourceLabel, sourceSelector, proxyLabel, proxySelector, sourceAddressLabel, sourceAddressBox, technicalDetails });
        // Disabled until the Shown handler starts the first run; after that one button serves for
        // pause, continue and retry depending on busy.
        startButton = new Button { Left = 400, Top = 210, Width = 100, Height = 34, Text = "暂停下载", Enabled = false, Anchor = AnchorStyles.Bottom | AnchorStyles.Right, TabIndex = 0 };
        cancelButton = new Button { Left = 510, Top = 210, Width = 106, Height = 34, Text = "取消", Anchor = AnchorStyles.Bottom | AnchorStyles.Right, TabIndex = 1 };
        Controls.AddRange(new Control[] { statusLabel, progressBar, detailLabel, advancedToggle, advancedPanel, startButton, cancelButton });
        advancedToggle.LinkClicked += delegate { toggleAdvanced(); };
        startButton.Click += delegate {
            if (busy) {
                requestStop(false);
            } else {
                startDownload();
            }
        };
        cancelButton.Click += delegate { requestStop(true); };
        // Catalog entries fill the box with their fixed address and lock it; the custom entry
        // empties the box and makes it editable.
        sourceSelector.SelectedIndexChanged += delegate {
            int selected = sourceSelector.SelectedIndex;
            sourceAddressBox.ReadOnly = selected >= 0 && selected < runtimeConfig.sourceAddresses.Length;
            sourceAddressBox.Text = sourceAddressBox.ReadOnly ? runtimeConfig.sourceAddresses[selected] : "";
            settingsChanged();
        };
        proxySelector.SelectedIndexChanged += delegate { settingsChanged(); };
        sourceAddressBox.TextChanged += delegate { settingsChanged(); };
        // Closing during a run is refused and turned into a stop request; the completion callback
        // then calls Close again once busy is false.
        FormClosing += delegate(object sender, FormClosingEventArgs args) {
            if (busy) {
                args.Cancel = true;
                requestStop(true);
            }
        };
        AcceptButton = startButton;
        // The download starts as soon as the window appears, without a click.
        Shown += delegate { startDownload(); };
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Runs without the window: always the first catalog source through the system proxy, returning
    /// 0 on success or 1 with the message on stderr; quietMode keeps all BeginInvoke calls away
    /// from the unshown form.
    /// </summary>
    public int runQuiet() {
        try {
            prepareRuntime(runtimeConfig.sourceAddresses[0], false, runtimeConfig.sourceNames[0]);
            return 0;
        } catch (Exception exception) {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// Expands or collapses the advanced panel, resizing the window by the panel height.
    /// </summary>
    private void toggleAdvanced() {
        SuspendLayout();
        advancedExpanded = !advancedExpanded;
        if (!advancedExpanded) {
            // Focus moves to the link before the panel is hidden, so it never stays on a control
            // that is about to become invisible.
            advancedToggle.Focus();
        }
        advancedPanel.Visible = advancedExpanded;
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + (advancedExpanded ? advancedPanel.Height : -advancedPanel.Height));
        if (advancedExpanded) {
            // Hidden updates only reached latestTechnical, so the box is refreshed on expansion.
            showTechnical(latestTechnical);
        }
        advancedToggle.Text = advancedExpanded ? "收起高级设置" : "高级设置（可选）";
        advancedToggle.AccessibleDescription = advancedExpanded
            ? "已展开下载源和网络设置"
            : "已折叠，可展开下载源和网络设置";
        ResumeLayout(true);
    }

    /// <summary>
    /// Records the text and writes it only when the box is visible, unfocused and different, so
    /// text the user has focused is not replaced.
    /// </summary>
    private void showTechnical(string text) {
        latestTechnical = text;
        if (advancedExpanded && !technicalDetails.Focused && technicalDetails.Text != text) {
            technicalDetails.Text = text;
        }
    }

    /// <summary>
    /// Marquee while checking or probing, continuous while real byte progress is known; the style
    /// is set only on change.
    /// </summary>
    private void setProgressMode(bool checking) {
        ProgressBarStyle style = checking ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        if (progressBar.Style != style) {
            progressBar.Style = style;
        }
    }

    /// <summary>
    /// Labels are assigned only when their text changes, avoiding redundant repaints from frequent
    /// progress callbacks.
    /// </summary>
    private void showStatus(string status, string detail) {
        if (statusLabel.Text != status) {
            statusLabel.Text = status;
        }
        if (detailLabel.Text != detail) {
            detailLabel.Text = detail;
        }
    }

    /// <summary>
    /// Any settings edit during a run pauses it, and the new settings apply when the user
    /// continues.
    /// </summary>
    private void settingsChanged() {
        if (closing) {
            return;
        }
        if (busy) {
            requestStop(false);
            return;
        }
        statusLabel.Text = "设置已更新。";
        detailLabel.Text = "点击继续下载以使用新设置。";
    }

    /// <summary>
    /// Validates the chosen address, marks the form busy and runs prepareRuntime on a pool task;
    /// the completion callback turns the outcome into exitCode, Close or button text.
    /// </summary>
    private void startDownload() {
        if (busy || closing) {
            return;
        }
        string address = sourceAddressBox.Text.Trim();
        Uri preferred;
        // Only absolute HTTPS addresses without user info or fragment are accepted; an empty
        // custom box fails TryCreate here and never reaches the worker.
        if (!Uri.TryCreate(address, UriKind.Absolute, out preferred)
            || preferred.Scheme != Uri.UriSchemeHttps
            || preferred.UserInfo.Length != 0
            || preferred.Fragment.Length != 0) {
            statusLabel.Text = "下载地址有误，请在高级设置中修改。";
            showTechnical(runtimeDescription + "\r\n请填写有效的 HTTPS 运行时 ZIP 地址，不能包含用户名、密码或地址片段。");
            return;
        }
        // Index 1 is the direct-connection entry; index 0 means the system proxy.
        bool direct = proxySelector.SelectedIndex == 1;
        string sourceName = sourceSelector.SelectedItem.ToString();
        busy = true;
        cancelled = false;
        // Incremented before the task starts, so callbacks queued by the previous run compare
        // unequal and are dropped.
        attemptNumber++;
        startButton.Enabled = true;
        startButton.Text = "暂停下载";
        cancelButton.Enabled = true;
        statusLabel.Text = "正在检查已下载的组件…";
        detailLabel.Text = "请稍候，完成后会自动继续。";
        showTechnical(runtimeDescription + "\r\n首选：" + sourceName + " · " + (direct ? "直连" : "系统代理") + "\r\n日志：" + Path.Combine(cacheDirectory, "download.log"));
        setProgressMode(true);
        // address, direct and sourceName are read on the UI thread first, because the worker must
        // not touch controls.
        Task.Factory.StartNew(delegate {
            Exception failure = null;
            try {
                prepareRuntime(address, direct, sourceName);
            } catch (Exception exception) {
                failure = exception;
            }
            // Runs on the UI thread, so busy and the controls are only changed there.
            BeginInvoke((Action)delegate {
                busy = false;
                activeRequest = null;
                setProgressMode(false);
                // Closing wins over every other outcome, even success, and exitCode stays 2.
                if (closing) {
                    exitCode = 2;
                    Close();
                    return;
                }
                // A pause surfaces as an OperationCanceledException in failure, and that exception
                // is ignored here; the part files remain for resuming.
                if (cancelled) {
                    statusLabel.Text = "下载已暂停。";
                    detailLabel.Text = "已保留下载进度，点击继续下载即可。";
                    startButton.Text = "继续下载";
                    startButton.Enabled = true;
                    return;
                }
                if (failure == null) {
                    exitCode = 0;
                    Close();
                } else {
                    exitCode = 1;
                    // URLs in the message are replaced with a placeholder before display, the same
                    // scrubbing used when logging.
                    string message = Regex.Replace(failure.Message, @"https?://[^\s""<>]+", "[下载地址]");
                    statusLabel.Text = failure is WebException ? "所有下载线路均未成功，请重试。" : "必要组件准备失败，请重试。";
                    detailLabel.Text = failure is UnauthorizedAccessException
                        ? "无法写入组件，请检查安装目录的访问权限。"
                        : (failure is WebException || failure is TimeoutException || failure is EndOfStreamException)
                            ? "请检查网络连接，或展开高级设置调整下载选项。"
                            : "可以点击重试，或在高级设置中查看详细信息。";
                    showTechnical(runtimeDescription + "\r\n" + message + "\r\n日志：" + Path.Combine(cacheDirectory, "download.log"));
                    startButton.Text = "重试";
                    startButton.Enabled = true;
                }
            });
        });
    }

    /// <summary>
    /// Shared by pause (close false) and cancel or window close (close true); with no run active it
    /// only closes when asked to.
    /// </summary>
    private void requestStop(bool close) {
        if (close) {
            closing = true;
        }
        if (!busy) {
            if (close) {
                exitCode = 2;
                Close();
            }
            return;
        }
        // The worker notices this at its next throwIfCancelled; the aborts below wake any call
        // that is blocked on the network.
        cancelled = true;
        setProgressMode(false);
        startButton.Enabled = false;
        // When closing, all inputs are disabled so nothing can start another run before the
        // completion callback closes the form.
        if (closing) {
            advancedToggle.Enabled = false;
            sourceSelector.Enabled = false;
            sourceAddressBox.Enabled = false;
            proxySelector.Enabled = false;
            cancelButton.Enabled = false;
        }
        statusLabel.Text = closing ? "正在取消…" : "正在暂停，请稍候…";
        detailLabel.Text = "已下载的内容会保留。";
        // The volatile field is read once, so the null check and Abort use the same instance even
        // if the worker replaces it.
        HttpWebRequest currentRequest = activeRequest;
        if (currentRequest != null) {
            currentRequest.Abort();
        }
        stopProbes();
    }

    /// <summary>
    /// Cancellation point used throughout the worker; the OperationCanceledException it throws is
    /// not among the types that route and probe loops treat as recoverable, so it always escapes.
    /// </summary>
    private void throwIfCancelled() {
        if (cancelled) {
            throw new OperationCanceledException("已取消下载。");
        }
    }

    /// <summary>
    /// Posts a status update to the UI thread; the attempt number captured now lets the callback
    /// ignore itself if a newer run, a close, a pause or the end of the run got there first.
    /// </summary>
    private void updateProgress(string status, string detail, long received, string technicalSource = null) {
        if (quietMode) {
            return;
        }
        int attempt = attemptNumber;
        BeginInvoke((Action)delegate {
            if (attempt != attemptNumber || closing || cancelled || !busy) {
                return;
            }
            setProgressMode(false);
            showStatus(status, detail);
            if (technicalSource != null) {
                showTechnical(runtimeDescription + "\r\n" + technicalSource + "\r\n日志：" + Path.Combine(cacheDirectory, "download.log"));
            }
            // received is mapped to 0..1000 of archiveSize and clamped; for example 27365853 bytes
            // gives 27365853000 / 54731706 = 500.
            int value = (int)Math.Max(0, Math.Min(1000, received * 1000 / archiveSize));
            if (progressBar.Value != value) {
                progressBar.Value = value;
            }
        });
    }

    /// <summary>
    /// Appends one timestamped UTF-8 line without a BOM; prepareRuntime creates cacheDirectory
    /// before the first call.
    /// </summary>
    private void log(string message) {
        lock (logLock) {
            File.AppendAllText(
                Path.Combine(cacheDirectory, "download.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine,
                new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// Walks from the full path up through each parent to the root and rejects any existing
    /// component that is a symbolic link or junction; components that don't exist yet are skipped.
    /// </summary>
    private static void ensurePlainPath(string path) {
        string current = Path.GetFullPath(path);
        while (!String.IsNullOrEmpty(current)) {
            try {
                FileAttributes attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0) {
                    throw new IOException("运行时路径不能经过符号链接或目录联接：" + current);
                }
            } catch (FileNotFoundException) {
            } catch (DirectoryNotFoundException) {
            }
            // At the root GetDirectoryName returns null, which ends the loop.
            current = Path.GetDirectoryName(current);
        }
    }

    /// <summary>
    /// True only for an existing regular-path file of exactly the given size whose SHA-256 matches;
    /// the cheap length test avoids hashing a file that is obviously wrong.
    /// </summary>
    private bool fileMatches(string path, long size, string digest) {
        ensurePlainPath(path);
        if (!File.Exists(path) || new FileInfo(path).Length != size) {
            return false;
        }
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (SHA256 sha = SHA256.Create()) {
            // BitConverter gives "AB-CD-…" text, and removing the dashes yields hex that is
            // compared ignoring case.
            return String.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), digest, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Moves a verified temporary file into place; File.Replace is used when the destination exists
    /// because File.Move fails on an existing target, and no backup is kept.
    /// </summary>
    private static void publishFile(string source, string destination) {
        ensurePlainPath(source);
        ensurePlainPath(destination);
        if (File.Exists(destination)) {
            File.Replace(source, destination, null);
        } else {
            File.Move(source, destination);
        }
    }

    /// <summary>
    /// Produces a verified target executable, going from cheapest to costliest source: existing
    /// target, cached executable, cached archive, complete part file, network.
    /// </summary>
    private void prepareRuntime(string address, bool direct, string sourceName) {
        ensurePlainPath(cacheDirectory);
        ensurePlainPath(targetDirectory);
        if (!Directory.Exists(targetDirectory)) {
            throw new DirectoryNotFoundException("应用 bin 目录不存在。");
        }
        string target = Path.Combine(targetDirectory, "bun.exe");
        // Fast exit without taking the cross-process lock when the target is already correct.
        if (fileMatches(target, binarySize, binaryDigest)) {
            return;
        }
        Directory.CreateDirectory(cacheDirectory);
        Stopwatch preparationTimer = Stopwatch.StartNew();
        // A session-wide named mutex serialises cache and target work between concurrent installer
        // processes.
        using (Mutex mutex = new Mutex(false, "Local\\ralvolixBun1.4.4Windowsx64")) {
            bool locked = false;
            try {
                // Waits in 500 ms slices so a pause or cancel is noticed, giving up after 30
                // minutes counted from before the wait began.
                while (!locked) {
                    throwIfCancelled();
                    if (preparationTimer.Elapsed.TotalMinutes >= 30) {
                        throw new TimeoutException("等待运行时缓存超时。");
                    }
                    try {
                        locked = mutex.WaitOne(500);
                    } catch (AbandonedMutexException) {
                        locked = true;
                    }
                }
                log("start; preferredSource=" + sourceName + "; preferredMode=" + (direct ? "direct" : "systemProxy"));
                string cachedRuntime = Path.Combine(cacheDirectory, "bun.exe");
                if (!fileMatches(cachedRuntime, binarySize, binaryDigest)) {
                    string archive = Path.Combine(cacheDirectory, "bun.zip");
                    // A verified archive skips the network; downloadArchive returns only after
                    // publishing a verified archive at this path.
                    if (!fileMatches(archive, archiveSize, archiveDigest)) {
                        downloadArchive(archive, address, direct, sourceName);
                    }
                    throwIfCancelled();
                    updateProgress("正在准备必要组件…", "下载已完成，正在准备运行时。", archiveSize);
                    extractRuntime(archive, cachedRuntime);
                } else {
                    log("verified runtime cache hit");
                }
                throwIfCancelled();
                // Checked again under the lock because another process may have installed the
                // target while this one waited.
                if (!fileMatches(target, binarySize, binaryDigest)) {
                    // The copy goes to a uniquely named file in the target folder and is verified
                    // before publishFile, so the target name never shows a partial or unverified
                    // file.
                    string temporaryTarget = Path.Combine(targetDirectory, "bun" + Guid.NewGuid().ToString("N") + ".tmp");
                    try {
                        File.Copy(cachedRuntime, temporaryTarget, false);
                        if (!fileMatches(temporaryTarget, binarySize, binaryDigest)) {
                            throw new InvalidDataException("Bun 复制校验失败。");
                        }
                        throwIfCancelled();
                        publishFile(temporaryTarget, target);
                    } finally {
                        if (File.Exists(temporaryTarget)) {
                            File.Delete(temporaryTarget);
                        }
                    }
                }
                log("runtime ready; target=" + target);
            } catch (Exception exception) {
                // Failures are logged only when the lock was held, matching all other logging,
                // which happens under the mutex.
                if (locked) {
                    log("failed; type=" + exception.GetType().Name + "; " + Regex.Replace(exception.Message, @"https?://[^\s""<>]+", "[下载地址]"));
                }
                throw;
            } finally {
                if (locked) {
                    mutex.ReleaseMutex();
                }
            }
        }
    }

    /// <summary>
    /// Catalog addresses share one part file, so bytes fetched from one mirror can be resumed from
    /// another; the 206 range checks and the final hash catch any mismatch.
    /// </summary>
    private string archivePartPath(string address) {
        if (Array.Exists(runtimeConfig.sourceAddresses, delegate(string value) {
            return String.Equals(value, address, StringComparison.Ordinal);
        })) {
            return Path.Combine(cacheDirectory, "bun.zip.part");
        }
        using (SHA256 sha = SHA256.Create()) {
            // A custom address gets its own part file named from the first 16 hex characters of
            // the SHA-256 of its UTF-8 text, so different custom addresses never append to each
            // other's data.
            string digest = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(address))).Replace("-", "").Substring(0, 16).ToLowerInvariant();
            return Path.Combine(cacheDirectory, "bunCustom" + digest + ".zip.part");
        }
    }

    /// <summary>
    /// One address plus proxy mode combination; order is its creation index and the final
    /// tie-breaker, probes counts samples started, successes counts samples completed, slowestRate
    /// is the lowest bytes per second seen and slowestMilliseconds the longest sample time.
    /// </summary>
    private sealed class downloadRoute {
        public string address;
        public string name;
        public bool direct;
        public int order;
        public int probes;
        public int successes;
        public double slowestRate;
        public long slowestMilliseconds;
    }

    private static string routeLabel(downloadRoute route) {
        return route.name + " / " + (route.direct ? "直连" : "系统代理");
    }

    /// <summary>
    /// Same staleness guard as updateProgress, but it switches to marquee because no byte progress
    /// exists while probing.
    /// </summary>
    private void reportSelection(string technical) {
        if (quietMode) {
            return;
        }
        int attempt = attemptNumber;
        BeginInvoke((Action)delegate {
            if (attempt != attemptNumber || closing || cancelled || !busy) {
                return;
            }
            setProgressMode(true);
            showStatus("正在选择合适的下载线路…", "正在检查网络连接，请稍候。");
            showTechnical(runtimeDescription + "\r\n" + technical + "\r\n日志：" + Path.Combine(cacheDirectory, "download.log"));
        });
    }

    /// <summary>
    /// Probes routes in parallel within a 6-second budget, then sorts the list in place best first;
    /// cancellation and unexpected errors are rethrown only after all probe workers have finished.
    /// </summary>
    private void selectRoutes(List<downloadRoute> routes) {
        Stopwatch budget = Stopwatch.StartNew();
        List<string> summaries = new List<string>();
        int nextRoute = -1;
        int selectionDeadline = 6000;
        Exception failure = null;
        lock (probeLock) {
            // Starts with probesStopped equal to cancelled, so a stop that already happened still
            // prevents any probe from starting.
            probesStopped = cancelled;
            peakProbeRequests = 0;
        }
        reportSelection("正在进行短时 HTTPS 连通和速度探测。");
        // At most four probe threads; each takes the next unclaimed route index, so each route is
        // only ever touched by one worker.
        Task[] workers = new Task[Math.Min(4, routes.Count)];
        log("probe stage start; routes=" + routes.Count + "; concurrency=" + workers.Length + "; budgetMs=6000; sampleTimeoutMs=2000");
        for (int worker = 0; worker < workers.Length; worker++) {
            workers[worker] = Task.Factory.StartNew(delegate {
                try {
                    while (!cancelled && !probesStopped) {
                        int index = Interlocked.Increment(ref nextRoute);
                        if (index >= routes.Count) {
                            break;
                        }
                        downloadRoute route = routes[index];
                        // Up to two samples per route, each limited to the smaller of 2000 ms and
                        // what is left of the budget.
                        for (int sample = 0; sample < 2; sample++) {
                            int remaining = (int)(6000 - budget.ElapsedMilliseconds);
                            if (cancelled || probesStopped || remaining <= 0) {
                                break;
                            }
                            route.probes++;
                            try {
                                long milliseconds = probeRoute(route, Math.Min(2000, remaining));
                                // Bytes per second for the 32768-byte sample; a 400 ms sample
                                // gives 32768 / 0.4 = 81920, shown as 82 KB/s in the summary.
                                double rate = 32768.0 / Math.Max(0.001, milliseconds / 1000.0);
                                route.slowestRate = route.successes == 0
                                    ? rate
                                    : Math.Min(route.slowestRate, rate);
                                route.slowestMilliseconds = Math.Max(route.slowestMilliseconds, milliseconds);
                                route.successes++;
                                // The first route to succeed twice moves the stage deadline to 500
                                // ms after that moment, once only, because the exchange needs the
                                // original 6000; a second success at 1200 ms gives 1700.
                                if (route.successes == 2) {
                                    Interlocked.CompareExchange(ref selectionDeadline, Math.Min(6000, (int)budget.ElapsedMilliseconds + 500), 6000);
                                }
                                log("probe success; route=" + routeLabel(route) + "; sample=" + (sample + 1) + "; bytes=32768; ms=" + milliseconds);
                            } catch (Exception exception) {
                                // A sample cut short by a stop is not counted, so stopping doesn't
                                // lower a route's success ratio.
                                if (cancelled || probesStopped) {
                                    route.probes--;
                                    break;
                                }
                                // Network, timeout, truncation and content errors only end this
                                // route's sampling; anything else goes to the failure slot and
                                // stops the whole stage.
                                if (!(exception is WebException) && !(exception is TimeoutException) && !(exception is EndOfStreamException) && !(exception is InvalidDataException)) {
                                    throw;
                                }
                                log("probe failed; route=" + routeLabel(route) + "; sample=" + (sample + 1) + "; type=" + exception.GetType().Name);
                                break;
                            }
                        }
                    }
                } catch (Exception exception) {
                    // Only the first unexpected error is kept; stopProbes then aborts the other
                    // workers' requests.
                    lock (probeLock) {
                        if (failure == null) {
                            failure = exception;
                        }
                    }
                    stopProbes();
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        try {
            // Polls every 50 ms until all workers finish, a stop occurs, or the possibly shortened
            // deadline passes.
            while (!Task.WaitAll(workers, 50)) {
                if (cancelled || probesStopped || budget.ElapsedMilliseconds >= Interlocked.CompareExchange(ref selectionDeadline, 0, 0)) {
                    break;
                }
            }
        } finally {
            // Always aborts outstanding probes and joins the workers, so no probe thread outlives
            // the stage even when the wait ended early.
            stopProbes();
            Task.WaitAll(workers);
        }
        log("probe stage complete; elapsedMs=" + budget.ElapsedMilliseconds + "; peakConcurrentRequests=" + peakProbeRequests);
        throwIfCancelled();
        if (failure != null) {
            throw failure;
        }
        foreach (downloadRoute route in routes) {
            if (route.probes > 0) {
                // Only routes that were actually sampled appear in the summary shown in the
                // technical box.
                summaries.Add(routeLabel(route) + "：" + route.successes + "/" + route.probes + " 成功，较低有效速度 " + (route.slowestRate / 1000.0).ToString("F0") + " KB/s");
            }
        }
        reportSelection(String.Join("\r\n", summaries));
        // Order: higher success ratio, then more successes, then higher slowest rate, then shorter
        // slowest time, then original order; routes never probed rank with total failures and keep
        // their creation order among themselves.
        routes.Sort(delegate(downloadRoute left, downloadRoute right) {
            double leftRate = left.probes == 0 ? 0 : (double)left.successes / left.probes;
            double rightRate = right.probes == 0 ? 0 : (double)right.successes / right.probes;
            int comparison = rightRate.CompareTo(leftRate);
            if (comparison == 0) {
                comparison = right.successes.CompareTo(left.successes);
            }
            if (comparison == 0) {
                comparison = right.slowestRate.CompareTo(left.slowestRate);
            }
            if (comparison == 0) {
                comparison = left.slowestMilliseconds.CompareTo(right.slowestMilliseconds);
            }
            return comparison == 0 ? left.order.CompareTo(right.order) : comparison;
        });
    }

    /// <summary>
    /// Marks the stage stopped and aborts every registered probe; the set is copied under the lock
    /// and the aborts happen outside it.
    /// </summary>
    private void stopProbes() {
        HttpWebRequest[] requests;
        lock (probeLock) {
            probesStopped = true;
            requests = new HttpWebRequest[probeRequests.Count];
            probeRequests.CopyTo(requests);
        }
        foreach (HttpWebRequest request in requests) {
            request.Abort();
        }
    }

    /// <summary>
    /// Waits on an asynchronous probe step for whatever remains of the route's time limit; on
    /// timeout the request is aborted so the End call that follows finishes at once rather than
    /// blocking.
    /// </summary>
    private static T completeProbe<T>(IAsyncResult operation, Func<IAsyncResult, T> complete, HttpWebRequest request, Stopwatch timer, int timeoutMilliseconds) {
        using (WaitHandle wait = operation.AsyncWaitHandle) {
            int remaining = timeoutMilliseconds - (int)timer.ElapsedMilliseconds;
            if (remaining <= 0 || !wait.WaitOne(remaining)) {
                request.Abort();
            }
            return complete(operation);
        }
    }

    /// <summary>
    /// Fetches the first 32768 bytes of a route, following up to five redirects, checks that they
    /// look like the pinned archive, and returns the elapsed milliseconds; every failure is an
    /// exception.
    /// </summary>
    private long probeRoute(downloadRoute route, int timeoutMilliseconds) {
        // Adds TLS 1.2 to the process-wide protocol flags without removing any already enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        Stopwatch timer = Stopwatch.StartNew();
        Uri uri = new Uri(route.address);
        // Up to six requests: the original plus five redirects; the loop exits to the throw below
        // after that.
        for (int redirects = 0; redirects <= 5; redirects++) {
            throwIfCancelled();
            if (probesStopped) {
                throw new OperationCanceledException("线路探测已结束。");
            }
            // Each hop, including redirect targets, must pass the HTTPS and host rules.
            validateDownloadAddress(uri, route.address);
            // All hops share one timer, so redirects use up the same time limit.
            int timeout = timeoutMilliseconds - (int)timer.ElapsedMilliseconds;
            if (timeout <= 0) {
                throw new TimeoutException("线路探测超时。");
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            request.UserAgent = "PrinerixAIRuntime/1.0";
            request.Proxy = route.direct ? null : WebRequest.GetSystemWebProxy();
            // Asks for bytes 0 to 32767 only; a server may still answer 200 with the whole file,
            // which is handled below.
            request.AddRange(0, 32767);
            // Registration and the stop check happen together under the lock, so a request can't
            // slip in after stopProbes has taken its snapshot and stay unaborted.
            lock (probeLock) {
                if (cancelled || probesStopped) {
                    throw new OperationCanceledException("线路探测已结束。");
                }
                probeRequests.Add(request);
                peakProbeRequests = Math.Max(peakProbeRequests, probeRequests.Count);
            }
            try {
                IAsyncResult responseOperation = request.BeginGetResponse(null, null);
                using (HttpWebResponse response = (HttpWebResponse)completeProbe<WebResponse>(responseOperation, request.EndGetResponse, request, timer, timeoutMilliseconds))
                {
                    int status = (int)response.StatusCode;
                    if (status == 301 || status == 302 || status == 303 || status == 307 || status == 308) {
                        Uri redirect;
                        // Relative Location values are resolved against the current URI; a missing
                        // or malformed one fails this route.
                        if (!Uri.TryCreate(uri, response.Headers[HttpResponseHeader.Location], out redirect)) {
                            throw new InvalidDataException("探测地址跳转无效。");
                        }
                        uri = redirect;
                        continue;
                    }
                    if (status == 206) {
                        // A partial answer must start at 0, report the pinned total, and cover at
                        // least the 32768 requested bytes.
                        Match match = Regex.Match(response.Headers[HttpResponseHeader.ContentRange] ?? "", @"^bytes (\d+)-(\d+)/(\d+)$");
                        long first; long last; long total;
                        if (!match.Success || !Int64.TryParse(match.Groups[1].Value, out first) || !Int64.TryParse(match.Groups[2].Value, out last) || !Int64.TryParse(match.Groups[3].Value, out total) || first != 0 || total != archiveSize || last < 32767 || last >= archiveSize) {
                            throw new InvalidDataException("探测响应范围不匹配。");
                        }
                    } else if (status != 200 || (response.ContentLength >= 0 && response.ContentLength != archiveSize)) {
                        throw new InvalidDataException("探测响应内容不匹配。");
                    }
                    byte[] buffer = new byte[32768];
                    int offset = 0;
                    using (Stream stream = response.GetResponseStream()) {
                        // Reads until exactly 32768 bytes are in; a stream that ends early means
                        // the route is unusable.
                        while (offset < buffer.Length) {
                            throwIfCancelled();
                            if (probesStopped) {
                                throw new OperationCanceledException("线路探测已结束。");
                            }
                            int read;
                            try {
                                IAsyncResult readOperation = stream.BeginRead(buffer, offset, buffer.Length - offset, null, null);
                                read = completeProbe<int>(readOperation, stream.EndRead, request, timer, timeoutMilliseconds);
                            } catch (IOException exception) {
                                // Read errors become WebException so selectRoutes counts them as a
                                // failed sample instead of an unexpected error.
                                throw new WebException("线路探测读取中断。", exception, WebExceptionStatus.ReceiveFailure, null);
                            }
                            if (read == 0) {
                                throw new EndOfStreamException("线路探测内容不完整。");
                            }
                            offset += read;
                        }
                        // The sample must begin with the ZIP local file header signature P, K, 3,
                        // 4.
                        if (buffer[0] != 'P' || buffer[1] != 'K' || buffer[2] != 3 || buffer[3] != 4) {
                            throw new InvalidDataException("线路探测返回的内容不是运行时ZIP。");
                        }
                        // Aborting drops the rest of a full-body response instead of downloading
                        // the whole archive.
                        request.Abort();
                    }
                    throwIfCancelled();
                    if (probesStopped) {
                        throw new OperationCanceledException("线路探测已结束。");
                    }
                    // The per-step waits don't cover time spent between steps, so the total time
                    // is checked again before reporting success.
                    if (timer.ElapsedMilliseconds > timeoutMilliseconds) {
                        throw new TimeoutException("线路探测超时。");
                    }
                    return timer.ElapsedMilliseconds;
                }
            } catch (WebException exception) {
                // The error response is closed so its connection is released before the exception
                // moves on.
                if (exception.Response != null) {
                    exception.Response.Close();
                }
                throw;
            } finally {
                request.Abort();
                lock (probeLock) {
                    probeRequests.Remove(request);
                }
            }
        }
        throw new InvalidDataException("线路探测重定向过多。");
    }

    /// <summary>
    /// Rejects anything that is not HTTPS, carries user info, or points to a host other than the
    /// original address's host or the fixed list of mirror and CDN hosts, where sourceforge
    /// subdomains are matched by suffix.
    /// </summary>
    private static void validateDownloadAddress(Uri uri, string address) {
        bool trustedHost = uri.Host == new Uri(address).Host
            || uri.Host == "github.com"
            || uri.Host == "release-assets.githubusercontent.com"
            || uri.Host == "registry.npmmirror.com"
            || uri.Host == "cdn.npmmirror.com"
            || uri.Host == "cnpmcore.oss-accelerate.aliyuncs.com"
            || uri.Host == "downloads.sourceforge.net"
            || uri.Host.EndsWith(".dl.sourceforge.net", StringComparison.OrdinalIgnoreCase);
        if (uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 || !trustedHost) {
            throw new InvalidDataException("下载源必须使用 HTTPS，跨域跳转仅允许所选源及已知官方或镜像 CDN。自定义源可填写最终 ZIP 地址。");
        }
    }

    /// <summary>
    /// Produces a verified archive at archivePath: first from any complete part file already on
    /// disk, otherwise by probing and then trying every address and mode pair in ranked order.
    /// </summary>
    private void downloadArchive(string archivePath, string preferredAddress, bool preferredDirect, string preferredName) {
        List<string> addresses = new List<string>();
        // The preferred address comes first, followed by catalog addresses not already listed,
        // compared exactly.
        addresses.Add(preferredAddress);
        foreach (string candidate in runtimeConfig.sourceAddresses) {
            if (!addresses.Exists(delegate(string value) {
                return String.Equals(value, candidate, StringComparison.Ordinal);
            })) {
                addresses.Add(candidate);
            }
        }

        List<downloadRoute> routes = new List<downloadRoute>();
        HashSet<string> seenParts = new HashSet<string>(StringComparer.Ordinal);
        foreach (string address in addresses) {
            throwIfCancelled();
            string candidatePart = archivePartPath(address);
            // The shared catalog part file is hashed at most once even though several addresses
            // map to it.
            if (seenParts.Add(candidatePart) && fileMatches(candidatePart, archiveSize, archiveDigest)) {
                throwIfCancelled();
                publishFile(candidatePart, archivePath);
                return;
            }
        }
        // Every address appears once per mode, preferred mode first; with the preferred address
        // equal to one of the four catalog entries that gives eight routes.
        bool[] modes = new[] { preferredDirect, !preferredDirect };
        foreach (bool direct in modes) {
            foreach (string address in addresses) {
                int catalogIndex = Array.FindIndex(runtimeConfig.sourceAddresses, delegate(string value) {
                    return String.Equals(value, address, StringComparison.Ordinal);
                });
                // Catalog addresses keep their catalog name; a custom address takes the name
                // chosen in the selector.
                string name = catalogIndex >= 0 ? runtimeConfig.sourceNames[catalogIndex] : preferredName;
                routes.Add(new downloadRoute { address = address, name = name, direct = direct, order = routes.Count });
            }
        }
        selectRoutes(routes);
        List<string> failures = new List<string>();
        Exception lastFailure = null;
        // Routes are tried in ranked order; the first verified archive is published and ends the
        // method.
        foreach (downloadRoute route in routes) {
            throwIfCancelled();
            string selectedPart = archivePartPath(route.address);
            ensurePlainPath(selectedPart);
            Stopwatch attemptTimer = Stopwatch.StartNew();
            try {
                long currentLength = File.Exists(selectedPart) ? new FileInfo(selectedPart).Length : 0;
                // A part file at full size is either published when it verifies or deleted,
                // because it cannot be resumed any further.
                if (currentLength >= archiveSize) {
                    if (fileMatches(selectedPart, archiveSize, archiveDigest)) {
                        throwIfCancelled();
                        publishFile(selectedPart, archivePath);
                        return;
                    }
                    File.Delete(selectedPart);
                    currentLength = 0;
                }
                updateProgress(
                    failures.Count == 0 ? "正在连接下载服务…" : "正在尝试其他下载线路…",
                    currentLength > 0 ? "将从已下载的位置继续。" : "请稍候，下载会自动继续。",
                    currentLength,
                    "当前线路：" + routeLabel(route));
                log("route attempt; route=" + routeLabel(route) + "; offset=" + currentLength);
                // One extra attempt is allowed only when a resumed file fails the hash, since the
                // earlier bytes may be bad; a fresh download that fails the hash ends the route.
                for (int contentAttempt = 0; contentAttempt < 2; contentAttempt++) {
                    throwIfCancelled();
                    // The length before this attempt shows whether it resumed, which decides
                    // whether the retry is allowed.
                    long offsetBeforeAttempt = File.Exists(selectedPart) ? new FileInfo(selectedPart).Length : 0;
                    downloadZip(selectedPart, route.address, route.direct, attemptTimer);
                    throwIfCancelled();
                    updateProgress("正在检查下载内容…", "即将完成，请稍候。", archiveSize);
                    // The part file is removed on mismatch, so the retry and later routes start
                    // from zero.
                    if (!fileMatches(selectedPart, archiveSize, archiveDigest)) {
                        File.Delete(selectedPart);
                        updateProgress("正在重新获取必要组件…", "下载内容未通过检查，将重新下载。", 0);
                        if (offsetBeforeAttempt <= 0 || contentAttempt > 0) {
                            throw new InvalidDataException("下载包 SHA-256 不匹配，已丢弃损坏内容。");
                        }
                        log("resumed content checksum mismatch; retrying current route from zero");
                        continue;
                    }
                    throwIfCancelled();
                    publishFile(selectedPart, archivePath);
                    return;
                }
            } catch (Exception exception) {
                // A failure caused by pause or cancel aborting the request is rethrown as
                // cancellation instead of being recorded as a route failure.
                throwIfCancelled();
                // Only network, timeout, truncation and content errors move on to the next route;
                // other errors such as file access problems end the whole download.
                if (!(exception is WebException) && !(exception is TimeoutException) && !(exception is EndOfStreamException) && !(exception is InvalidDataException)) {
                    throw;
                }
                activeRequest = null;
                lastFailure = exception;
                string safeRouteError = Regex.Replace(exception.Message, @"https?://[^\s""<>]+", "[下载地址]");
                // Route errors collected here are joined into the final exception, with URLs
                // already scrubbed.
                failures.Add(routeLabel(route) + "：" + safeRouteError);
                log("route failed; route=" + routeLabel(route) + "; type=" + exception.GetType().Name + "; " + safeRouteError);
            }
        }
        throwIfCancelled();
        // A WebException here makes the UI show the all-routes-failed text; the last route error
        // is kept as the inner exception.
        throw new WebException("所有下载源与网络模式组合均失败：\r\n" + String.Join("\r\n", failures), lastFailure, WebExceptionStatus.ConnectFailure, null);
    }

    /// <summary>
    /// Downloads one route into partPath, resuming from its current length, following up to five
    /// redirects and rejecting any response that doesn't fit the pinned archive; it returns only
    /// when exactly archiveSize bytes are on disk.
    /// </summary>
    private void downloadZip(string partPath, string address, bool direct, Stopwatch timer) {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        long offset = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
        Uri uri = new Uri(address);
        Stopwatch progressTimer = Stopwatch.StartNew();
        // Starting at -1000 makes the first chunk always past the 200 ms throttle, so progress
        // shows at once.
        long lastProgress = -1000;
        for (int redirects = 0; redirects <= 5; redirects++) {
            throwIfCancelled();
            validateDownloadAddress(uri, address);
            // The 30-minute limit counts from the route's start in downloadArchive and covers its
            // content retries and redirects.
            int remaining = (int)Math.Min(Int32.MaxValue, 1800000 - timer.ElapsedMilliseconds);
            if (remaining <= 0) {
                throw new TimeoutException("本次下载超过 30 分钟，请检查网络后重试。");
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // Published before the cancel check, so a stop that arrives just after this assignment
            // can still abort it; the check covers a stop that came before.
            activeRequest = request;
            if (cancelled) {
                request.Abort();
                throwIfCancelled();
            }
            request.AllowAutoRedirect = false;
            // Connect timeout at most 15 s and per-read timeout at most 30 s, never beyond the
            // remaining overall time.
            request.Timeout = Math.Min(15000, remaining);
            request.ReadWriteTimeout = Math.Min(30000, remaining);
            request.UserAgent = "PrinerixAIRuntime/1.0";
            request.Proxy = direct ? null : WebRequest.GetSystemWebProxy();
            // An open-ended range from the current length requests the rest of the file.
            if (offset > 0) {
                request.AddRange(offset);
            }
            log("request; host=" + uri.Host + "; offset=" + offset);
            // A one-shot timer aborts the request when the overall time runs out, because the
            // per-call timeouts alone don't bound a slow but steady transfer.
            using (System.Threading.Timer hardTimeout = new System.Threading.Timer(delegate { request.Abort(); }, null, remaining, Timeout.Infinite)) {
                HttpWebResponse response;
                try {
                    response = (HttpWebResponse)request.GetResponse();
                } catch (WebException exception) {
                    HttpWebResponse errorResponse = exception.Response as HttpWebResponse;
                    if (errorResponse != null) {
                        int status = (int)errorResponse.StatusCode;
                        errorResponse.Close();
                        // A rejected range means the partial file can't be continued, so it is
                        // deleted and the method restarts once from zero; offset is 0 on that
                        // call, so the recursion cannot repeat.
                        if (status == 416 && offset > 0) {
                            log("range rejected; restarting from zero");
                            File.Delete(partPath);
                            updateProgress("正在重新连接下载服务…", "当前线路无法继续上次下载，正在从头下载。", 0);
                            activeRequest = null;
                            downloadZip(partPath, address, direct, timer);
                            return;
                        }
                    }
                    throw;
                }
                using (response) {
                    int status = (int)response.StatusCode;
                    if (status == 301 || status == 302 || status == 303 || status == 307 || status == 308) {
                        string location = response.Headers[HttpResponseHeader.Location];
                        if (String.IsNullOrEmpty(location)) {
                            throw new InvalidDataException("下载源返回了空的重定向地址。");
                        }
                        Uri redirect;
                        if (!Uri.TryCreate(uri, location, out redirect)) {
                            throw new InvalidDataException("下载源返回了无效的跳转地址。");
                        }
                        uri = redirect;
                        continue;
                    }
                    // Stays 0 for a 200 response, so the part file is truncated and rewritten from
                    // the start even when a resume was requested.
                    long appendOffset = 0;
                    if (status == 206) {
                        Match match = Regex.Match(response.Headers[HttpResponseHeader.ContentRange] ?? "", @"^bytes (\d+)-(\d+)/(\d+)$");
                        long first; long last; long total;
                        // The resumed range must start at the current file length and run to the
                        // last byte of the pinned archive.
                        if (!match.Success || !Int64.TryParse(match.Groups[1].Value, out first) || !Int64.TryParse(match.Groups[2].Value, out last) || !Int64.TryParse(match.Groups[3].Value, out total) || first != offset || total != archiveSize || last != archiveSize - 1) {
                            throw new InvalidDataException("下载源返回的续传范围不匹配。");
                        }
                        appendOffset = offset;
                    } else if (status != 200) {
                        throw new InvalidDataException("下载源返回 HTTP " + status + "。");
                    }
                    // Content-Length must equal the bytes still expected; for a resume from
                    // 50000000 that is 4731706.
                    if (response.ContentLength >= 0 && response.ContentLength != archiveSize - appendOffset) {
                        throw new InvalidDataException("下载包长度与锁定版本不匹配。");
                    }
                    using (Stream source = response.GetResponseStream())
                    using (FileStream destination = new FileStream(partPath, appendOffset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None)) {
                        byte[] buffer = new byte[81920];
                        long received = appendOffset;
                        // A request that asked to resume but got a full response says the route
                        // restarts from the beginning.
                        updateProgress("正在下载必要组件…", appendOffset == 0 && offset > 0 ? "当前线路不支持续传，正在从头下载。" : "下载已连接，请稍候。", appendOffset);
                        while (true) {
                            int read;
                            try {
                                // Read failures become WebException so downloadArchive treats them
                                // as a route failure and keeps the partial file for resuming.
                                read = source.Read(buffer, 0, buffer.Length);
                            } catch (IOException exception) {
                                throw new WebException("下载连接中断，已保留下载进度。", exception, WebExceptionStatus.ReceiveFailure, null);
                            }
                            if (read == 0) {
                                break;
                            }
                            throwIfCancelled();
                            received += read;
                            // Stops before writing any byte beyond the pinned size.
                            if (received > archiveSize) {
                                throw new InvalidDataException("下载内容超过预期大小。");
                            }
                            destination.Write(buffer, 0, read);
                            // Progress is posted at most every 200 ms to keep the UI message queue
                            // light.
                            if (progressTimer.ElapsedMilliseconds - lastProgress >= 200) {
                                lastProgress = progressTimer.ElapsedMilliseconds;
                                // The rate counts only this response's bytes over time since the
                                // method started, so previously resumed bytes don't inflate it.
                                double rate = (received - appendOffset) / Math.Max(0.001, progressTimer.Elapsed.TotalSeconds);
                                updateProgress("正在下载必要组件…", string.Format("{0:F1} / {1:F1} MB · {2:F0} KB/s", received / 1000000.0, archiveSize / 1000000.0, rate / 1000.0), received);
                            }
                        }
                        // Flushed to disk before the length check, so the kept partial file holds
                        // everything received so far.
                        destination.Flush(true);
                        // A short body leaves a shorter part file that the next attempt resumes
                        // from.
                        if (received != archiveSize) {
                            throw new EndOfStreamException("下载中断，已保留部分内容，点击重试可续传。");
                        }
                    }
                    log("download complete");
                    return;
                }
            }
        }
        // Reached after six responses that were all redirects.
        throw new InvalidDataException("下载源重定向超过 5 次。");
    }

    /// <summary>
    /// Extracts the single expected executable from the verified archive into a temporary cache
    /// file, checks it, then publishes it to destination.
    /// </summary>
    private void extractRuntime(string archivePath, string destination) {
        string temp = Path.Combine(cacheDirectory, "bun" + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            using (ZipArchive archive = ZipFile.OpenRead(archivePath)) {
                ZipArchiveEntry selected = null;
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    // Every entry name is checked, even unused ones: absolute paths, backslashes,
                    // drive colons and ".." segments make the whole archive invalid.
                    if (entry.FullName.StartsWith("/") || entry.FullName.Contains("\\") || entry.FullName.Contains(":")) {
                        throw new InvalidDataException("ZIP 中存在异常路径。");
                    }
                    foreach (string part in entry.FullName.Split('/')) {
                        if (part == "..") {
                            throw new InvalidDataException("ZIP 中存在越界路径。");
                        }
                    }
                    // Exactly one entry may have this name and its declared length must match; a
                    // duplicate or size difference rejects the archive.
                    if (entry.FullName == runtimeConfig.archiveMember) {
                        if (selected != null || entry.Length != binarySize) {
                            throw new InvalidDataException("ZIP 中的 Bun 文件不匹配。");
                        }
                        selected = entry;
                    }
                }
                if (selected == null) {
                    throw new InvalidDataException("ZIP 中没有找到 bun-windows-x64/bun.exe。");
                }
                using (Stream source = selected.Open())
                using (FileStream destinationStream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    byte[] buffer = new byte[81920];
                    long written = 0;
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) != 0) {
                        throwIfCancelled();
                        written += read;
                        // The byte count is capped independently of the entry's declared length,
                        // so a stream that produces more data is cut off.
                        if (written > binarySize) {
                            throw new InvalidDataException("解压内容超过预期大小。");
                        }
                        destinationStream.Write(buffer, 0, read);
                    }
                    destinationStream.Flush(true);
                }
            }
            // The hash is checked on the written file before it can replace the cached executable.
            if (!fileMatches(temp, binarySize, binaryDigest)) {
                throw new InvalidDataException("解压后的 Bun SHA-256 不匹配。");
            }
            throwIfCancelled();
            publishFile(temp, destination);
            log("extracted runtime SHA-256 verified");
        } finally {
            if (File.Exists(temp)) {
                File.Delete(temp);
            }
        }
    }
}
