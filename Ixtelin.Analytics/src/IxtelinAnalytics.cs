/*
 * Sends analytics reports to a collection server over HTTP: launch events, diagnostics reports and
 * repeated active pings. Every send goes RequestAsync → InnerRequestAsync → CreateRequest →
 * CreateRequestOptions. That chain builds an ordinal-sorted parameter string, signs it with
 * HMAC-SHA256 under the hash key, and sets UserID. UserID comes from the set uuid, a profile
 * folder name, or a MAC-derived fake id. A non-200 status, or a missing or non-1 "Code" when
 * checked, is raised as a ClientNetException subclass. Keep-alive uses a one-shot timer that
 * re-arms itself from the server's Countdown, and is also fired by SetUser changes and system
 * resume. Dispose cancels the shared token, stops the timer and releases an internally created
 * HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtelin.Analytics
{
    /// <summary>
    /// 分析信息客户端
    /// </summary>
    public class IxtelinAnalytics : IIxtelinAnalytics, IDisposable
    {
        /// <summary>
        /// UserID and Authorization are added to every request. The lowercase accept and user-agent
        /// names are only keys into the RequestOptions header map, which CreateRequest parses into
        /// typed headers.
        /// </summary>
        private const string HeaderUserID = "UserID";
        private const string HeaderAuthorization = "Authorization";
        private const string HeaderAccept = "accept";
        private const string HeaderUserAgent = "user-agent";
        /// <summary>
        /// Header name used for _headerFlag, which is added only while that value is non-empty.
        /// </summary>
        private const string HeaderFlag = "Flag";

        /// <summary>
        /// These two keys are added to every request's parameters before sorting and signing.
        /// </summary>
        private const string QueryAppName = "app_name";
        private const string QueryAppVer = "app_version";

        /// <summary>
        /// 默认KeepAlive定时器的间隔秒数
        /// </summary>
        private const int DefaultKeepAliveTimerIntervalSecs = 2700;

        /// <summary>
        /// May be null. Every log call uses ?., so logging is then skipped.
        /// </summary>
        private readonly IIxtelinAnalyticsLogger _logger;
        private readonly HttpClient _reqClient;
        /// <summary>
        /// True when the caller supplied the HttpClient. Dispose then leaves that client open.
        /// </summary>
        private readonly bool _useOuterHttpClient;
        private readonly bool _debug;

        private readonly string _reqServer;
        /// <summary>
        /// Key for the HMAC-SHA256 request signature. A null or empty constructor argument is
        /// replaced by a fixed placeholder string.
        /// </summary>
        private readonly string _authHashKey;

        /// <summary>
        /// User id from the constructor or SetUser. While it is empty, requests fall back to a
        /// profile folder name or the fake id, and no active pings are sent.
        /// </summary>
        private string _uuid;
        /// <summary>
        /// Filled and then reused by GetFakeUUID.
        /// </summary>
        private string _fakeUUID;

        /// <summary>
        /// Cached MAC text. It is set only when an interface that is up gave a non-empty address.
        /// </summary>
        private string _macAddr;

        private readonly string _appName;
        private readonly string _appVer;
        private readonly string _userAgent;

        private readonly string _osVer;
        private readonly string _osLang;

        private readonly string _country;

        /// <summary>
        /// Checked by the timer and power-mode callbacks before they send or re-arm, so Dispose
        /// ends their chains.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// 处理销毁对象的事件
        /// </summary>
        private readonly CancellationTokenSource _disposeCTS;

        private readonly Regex _serverCodeRegex;
        private readonly Regex _serverDescRegex;

        /// <summary>
        /// Reads the seconds until the next active ping from an active response.
        /// </summary>
        private readonly Regex _countdownRegex;

        /// <summary>
        /// Mirrors the last SetKeepAlive value. SetUser fires the timer only while it is true.
        /// </summary>
        private bool _isKeepAlive;

        /// <summary>
        /// A one-shot timer: each callback works out the next delay and re-arms it with Change, so
        /// it never runs on a fixed period.
        /// </summary>
        private Timer _keepAliveTimer;

        /// <summary>
        /// A 0/1 gate taken with Interlocked in KeepAliveTimerCallback, so overlapping timer fires
        /// send only one active report at a time.
        /// </summary>
        private int _isSendingActive;

        /// <summary>
        /// Read on each CreateRequest, so a change affects only later requests.
        /// </summary>
        private string _headerFlag;

        /// <summary>
        /// 创建 <see cref="IxtelinAnalytics"/> 实例, 并配置<see cref="HttpClient"/>
        /// </summary>
        /// <param name="reqServer">请求的服务器地址</param>
        /// <param name="authHashKey">获取授权的Hash Key</param>
        /// <param name="appName">App的名称</param>
        /// <param name="appVer"> App的版本号</param>
        /// <param name="uuid"> 32位的Uuid,可以为null</param>
        /// <param name="userAgent">请求的User-Agent,可以为null</param>
        /// <param name="httpClient">Http网络通讯类实例</param>
        /// <param name="logger">日志输出</param>
        /// <param name="debug">异常信息中是否输出未脱敏的请求标头</param>
        public IxtelinAnalytics(string reqServer, string authHashKey, string appName, Version appVer, string uuid = null, string userAgent = null, HttpClient httpClient = null, IIxtelinAnalyticsLogger logger = null, bool debug = false)
        {
            // check paramters
            if (string.IsNullOrEmpty(reqServer))
            {
                throw new ArgumentException("Paramter can not be null or empty", "reqServer");
            }

            if (string.IsNullOrEmpty(appName))
            {
                throw new ArgumentException("Paramter not be null or empty", "appName");
            }

            if (appVer == null)
            {
                throw new ArgumentNullException("appVer");
            }

            _logger = logger;
            // The other optional arguments, uuid, userAgent, httpClient and logger, may stay null.
            _authHashKey = string.IsNullOrEmpty(authHashKey) ? "YOUR_AUTH_HASH_KEY" : authHashKey;
            _reqServer = reqServer;
            _appName = appName;
            // Stored as Version.ToString(). For example, new Version(1, 2, 3) is sent as
            // app_version "1.2.3".
            _appVer = appVer.ToString();
            _uuid = uuid;
            _userAgent = userAgent;
            _debug = debug;
            _disposeCTS = new CancellationTokenSource();

            // These read fields straight from the response text without a JSON parser, accepting
            // single or double quotes. For example, "Code": -2 gives code -2, and
            // 'description':'bad key' gives desc bad key.
            _serverCodeRegex = new Regex("['\"]Code['\"]\\s*:\\s*(?<code>-?\\d+)");
            _serverDescRegex = new Regex("['\"]description['\"]\\s*:\\s*['\"](?<desc>[^'\"]*)['\"]");
            _countdownRegex = new Regex("['\"]Countdown['\"]\\s*:\\s*(?<countdown>\\d+)");

            // setup http client
            if (httpClient != null)
            {
                _reqClient = httpClient;
                _useOuterHttpClient = true;
            }
            else
            {
                // A client built here decompresses gzip and deflate responses. A supplied client
                // is used exactly as configured.
                var handler = new HttpClientHandler()
                {
                    AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                };
                _reqClient = new HttpClient(handler);
            }

            // Captured once and sent with every diagnostics report, e.g. language "en" and region
            // "US".
            _osVer = Environment.OSVersion.Version.ToString();
            _osLang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            _country = RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }

        /// <summary>
        /// 发送Active报告后发出
        /// </summary>
        public event EventHandler<UserActiveSendedArgs> UserActiveSended;

        /// <summary>
        /// 设置用户账号，该账号将作为发送报告的UserId
        /// </summary>
        /// <param name="uuid">用户的UUID，RZR_开头。</param>
        public void SetUser(string uuid)
        {
            // Empty ids are rejected, so SetUser cannot clear the user and bring back the fallback
            // ids.
            if (string.IsNullOrEmpty(uuid))
            {
                throw new ArgumentException("parameter can not be null or empty", "uuid");
            }

            var isUuidChanged = _uuid != uuid;

            _uuid = uuid;

            // When the id changes while keep-alive is on, the timer is fired at once. The next
            // active report then goes out under the new id instead of waiting for the current
            // countdown.
            if (isUuidChanged && _isKeepAlive && !_disposed)
            {
                _keepAliveTimer?.Change(0, Timeout.Infinite);
            }
        }

        /// <summary>
        /// 设置是否自动发送Keep Alive
        /// </summary>
        public void SetKeepAlive(bool isKeepAlive)
        {
            // Repeated calls with the same value return here, so the power-mode handler is never
            // subscribed twice.
            if (isKeepAlive == _isKeepAlive)
            {
                return;
            }

            _isKeepAlive = isKeepAlive;

            if (_isKeepAlive)
            {
                // 监听 系统将电源类型改成 恢复，则立刻发送active event
                Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

                // - 初始化 定时器
                Timer timer = new Timer(KeepAliveTimerCallback);
                // The Timer(callback) constructor leaves the timer unscheduled. It is armed to
                // fire once, immediately, only if it won the exchange into the empty field.
                // Otherwise the new timer is disposed and the existing one kept.
                if (Interlocked.CompareExchange(ref _keepAliveTimer, timer, null) == null)
                {
                    timer.Change(0, Timeout.Infinite);
                }
                else
                {
                    timer.Dispose();
                }
            }
            else
            {
                // 不再监听电源类型变换事件
                Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;

                // - 释放定时器
                Interlocked.CompareExchange(ref _keepAliveTimer, null, _keepAliveTimer)?.Dispose();
            }
        }

        /// <summary>
        /// 设置请求的Http标头的Flag参数
        /// </summary>
        public void SetHeaderFlag(string flag)
        {
            // Null or empty removes the Flag header from later requests.
            _headerFlag = flag;
        }

        /// <summary>
        /// 发送用户Launch信息
        /// </summary>
        /// <param name="type"><see cref="LaunchEventTypes"/>值</param>
        /// <returns></returns>
        public async Task SendLaunchEventAsync(LaunchEventTypes type)
        {
            // mac_id is the busiest up interface's MAC, or empty if none is found. Unlike
            // diagnostics reports, any failure here, including a server Code other than 1, reaches
            // the caller.
            Dictionary<string, object> parameters = new Dictionary<string, object>()
            {
                {"type",(int)type },
                {"mac_id", GetDefaultMacAddress()??string.Empty }
            };

            await RequestAsync("launch", HttpMethod.Post, parameters, true, TimeSpan.Zero, CancellationToken.None);
        }

        /// <summary>
        /// 发送异常诊断报告
        /// </summary>
        /// <param name="ex">发生的异常</param>
        /// <param name="reportType">诊断报告的类型</param>
        public Task SendDiagnosticsReportAsync(Exception ex, DiagnosticsReportTypes reportType)
        {
            // A null exception is ignored. This overload never throws on send failure and uses no
            // timeout or token.
            if (ex == null)
            {
                return Task.CompletedTask;
            }

            var diagnosticInfo = GetDiagnosticsInfo(ex);

            return SendDiagnosticsReportAsync(diagnosticInfo, reportType, false, TimeSpan.Zero, CancellationToken.None);
        }

        /// <summary>
        /// 发送异常诊断报告
        /// </summary>
        /// <param name="ex">发生的异常</param>
        /// <param name="reportType">诊断报告的类型</param>
        /// <param name="throwEx">请求发送失败后若抛出异常</param>
        /// <param name="timeout">超时时间</param>
        /// <param name="ct">中止Token</param>
        /// <returns></returns>
        public Task SendDiagnosticsReportAsync(Exception ex, DiagnosticsReportTypes reportType, bool throwEx, TimeSpan timeout, CancellationToken ct)
        {
            if (ex == null)
            {
                if (throwEx)
                {
                    // This overload is not async, so the ArgumentNullException is thrown at the
                    // call, before any Task exists.
                    throw new ArgumentNullException("ex");
                }

                return Task.CompletedTask;
            }

            // Null Actions in the built info is sent as an empty action_content.
            var diagnosticInfo = GetDiagnosticsInfo(ex);

            return SendDiagnosticsReportAsync(diagnosticInfo, reportType, throwEx, timeout, ct);
        }

        /// <summary>
        /// 发送诊断报告
        /// </summary>
        /// <param name="diagnosticsInfo">报告的内容</param>
        /// <param name="reportType">报告的类型</param>
        /// <param name="throwEx">请求发送失败后若抛出异常</param>
        /// <param name="timeout">超时时间</param>
        /// <param name="ct">中止Token</param>
        public async Task SendDiagnosticsReportAsync(DiagnosticsInfo diagnosticsInfo, DiagnosticsReportTypes reportType, bool throwEx, TimeSpan timeout, CancellationToken ct)
        {
            if (diagnosticsInfo == null)
            {
                if (throwEx)
                {
                    // In this async method the ArgumentNullException is stored in the returned
                    // Task instead of being thrown at the call.
                    throw new ArgumentNullException("diagnosticsInfo");
                }

                return;
            }

            var title = diagnosticsInfo.Title;
            var source = diagnosticsInfo.Source;
            var detail = diagnosticsInfo.Detail;

            // hash_key is the uppercase SHA1 hex of title+source+detail. The same exception with
            // the same message and stack always gives the same 40-character key.
            string hash = ComputeExceptionHash(title, source, detail);
            string actionHash = "NO HASH";

            var parameters = new Dictionary<string, object>
            {
                {"source",source??string.Empty },
                {"message",title??string.Empty },
                {"stack",detail??string.Empty },
                {"action_content",diagnosticsInfo.Actions??string.Empty },
                {"action_hash",actionHash },
                {"hash_key",hash},
                {"type",reportType.ToString().ToLower() },
                {"system_version",_osVer },
                {"language",_osLang },
                {"country",_country },
            };

            // Any failure is swallowed unless throwEx is set: build errors, transport errors,
            // timeouts, non-200 status, or a missing or non-1 Code.
            try
            {
                await RequestAsync("crash", HttpMethod.Post, parameters, true, timeout, ct);
            }
            catch
            {
                if (throwEx)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // A second Dispose returns here.
            if (_disposed)
            {
                return;
            }

            // Set first, so timer and power callbacks already running see it and stop re-arming.
            _disposed = true;

            // 释放定时器
            Interlocked.CompareExchange(ref _keepAliveTimer, null, _keepAliveTimer)?.Dispose();

            // 释放CT
            _disposeCTS.Cancel();
            // The Cancel just before this aborts in-flight active requests and resume retry delays
            // that use this token. The source is then disposed, and the static PowerModeChanged
            // handler is removed below so SystemEvents no longer references this instance.
            _disposeCTS.Dispose();

            // 释放电源模式变更的Event
            Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;

            // 释放网络客户端
            try
            {
                // A client passed to the constructor belongs to the caller and stays open.
                if (!_useOuterHttpClient)
                {
                    _reqClient.Dispose();
                }
            }
            catch { }
        }

        /// <summary>
        /// Title is the full type name plus the message, e.g. "System.InvalidOperationException:
        /// bad state". Detail is ex.ToString() with the stack. Actions stays null. A null ex throws
        /// NullReferenceException at GetType.
        /// </summary>
        public static DiagnosticsInfo GetDiagnosticsInfo(Exception ex)
        {
            string exName = ex.GetType().FullName;

            return new DiagnosticsInfo
            {
                Source = ex.Source,
                Title = $"{exName}: {ex.Message}",
                Detail = ex.ToString(),
            };
        }

        /// <summary>
        /// KeepAlive 定时器回调，（在定时器线程）发送Active信息
        /// </summary>
        private async void KeepAliveTimerCallback(Object state)
        {
            // Once disposed, the callback neither sends nor re-arms, so the chain of one-shot
            // fires ends.
            if (this._disposed)
            {
                return;
            }

            // 如果已经有发送任务就跳过
            if (Interlocked.CompareExchange(ref _isSendingActive, 1, 0) != 0)
            {
                // Another callback is still sending. This fire is dropped without re-arming, and
                // the running one re-arms the timer when it finishes.
                return;
            }

            // get countdown value from server
            TimeSpan? interval = null;
            bool isSended = false;

            // 发送Active报告
            if (!string.IsNullOrEmpty(_uuid))
            {
                try
                {
                    // The active ping skips the Code check and uses the dispose token, so Dispose
                    // aborts it. The response is only scanned for Countdown.
                    var result = await RequestAsync("active", HttpMethod.Post, null, false, TimeSpan.Zero, _disposeCTS.Token);
                    var match = _countdownRegex.Match(result.Data);
                    if (match != null && match.Success)
                    {
                        // For example, "Countdown": 600 re-arms the timer for 600 seconds. A digit
                        // run too large for int fails TryParse and leaves the default.
                        if (int.TryParse(match.Groups["countdown"].Value, out int secs))
                        {
                            interval = TimeSpan.FromSeconds(secs);
                        }
                    }

                    _logger?.Info("Send active report success.");
                    isSended = true;
                }
                catch (Exception ex)
                {
                    _logger?.Warn(ex, "Send active report failed.");
                }

                // fire event
                try
                {
                    // The event is raised after both success and failure, telling which it was.
                    UserActiveSended?.Invoke(this, new UserActiveSendedArgs(isSended));
                }
                catch { }
            }

            // Missing, unparsable or under-one-second countdowns, such as Countdown 0, fall back
            // to 2700 seconds (45 minutes). The same happens when no uuid is set and nothing was
            // sent.
            if (!interval.HasValue || !IsKeepAliveIntervalValid(interval.Value))
            {
                interval = TimeSpan.FromSeconds(DefaultKeepAliveTimerIntervalSecs);
            }

            // unlock send flag
            Volatile.Write(ref _isSendingActive, 0);

            // set next time
            if (!this._disposed)
            {
                // The gate is released before re-arming, so the next fire can send. The timer may
                // already be null after SetKeepAlive(false) or Dispose, and then nothing is
                // scheduled.
                _keepAliveTimer?.Change(interval.Value, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// 当系统电源类型发生改变
        /// </summary>
        private async void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            // Raised for every power-mode change, but only Resume runs the retry loop and the
            // re-arm.
            TimeSpan? nextInterval = null;

            // When wakeup, server requires more than 10 seconds to active
            int tryTimes = 10;
            // Up to 10 tries, each preceded by a 10-second wait. The first send happens about 10
            // seconds after resume, and the waits alone add up to about 100 seconds.
            int tryInterval = 10000;

            // An empty uuid, Dispose, or a non-Resume mode stops further tries.
            while (tryTimes > 0 && !_disposed && e.Mode == Microsoft.Win32.PowerModes.Resume && !string.IsNullOrEmpty(_uuid))
            {
                --tryTimes;

                try
                {
                    await Task.Delay(tryInterval, _disposeCTS.Token);

                    var result = await RequestAsync("active", HttpMethod.Post, null, false, TimeSpan.Zero, _disposeCTS.Token);
                    var match = _countdownRegex.Match(result.Data);
                    if (match != null && match.Success)
                    {
                        if (int.TryParse(match.Groups["countdown"].Value, out int secs))
                        {
                            nextInterval = TimeSpan.FromSeconds(secs);
                        }
                    }

                    _logger?.Info("Send active report success.");

                    try
                    {
                        // Only success raises UserActiveSended here. Failed tries are logged and
                        // retried without an event.
                        UserActiveSended?.Invoke(this, new UserActiveSendedArgs(true));
                    }
                    catch { }

                    break;
                }
                catch (Exception ex) when (ex is OperationCanceledException || ex is TaskCanceledException)
                {
                    // Cancellation here comes from Dispose cancelling _disposeCTS and ends the
                    // retries at once.
                    break;
                }
                catch (Exception ex)
                {
                    _logger?.Warn(ex, "Send active report failed.");

                    continue;
                }
            }

            // set next time
            if (!_disposed && e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                // Re-arms from the server countdown, or from 2700 seconds even when every try
                // failed. Change replaces whatever schedule the timer had before sleep.
                if (!nextInterval.HasValue || !IsKeepAliveIntervalValid(nextInterval.Value))
                {
                    nextInterval = TimeSpan.FromSeconds(DefaultKeepAliveTimerIntervalSecs);
                }

                _keepAliveTimer?.Change(nextInterval.Value, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// 发送一条请求
        /// </summary>
        /// <param name="path">请求路径示例"/check_update"</param>
        /// <param name="method">请求METHOD</param>
        /// <param name="parameters">请求的参数,params参数也必须为字符串类型</param>
        /// <param name="autoCheckServerCode">是否根据服务器返回的 Code属性判断表示成功</param>
        /// <param name="timeout">请求发送的超时时间</param>
        /// <param name="ct">取消请求的Token</param>
        /// <returns>请求结果</returns>
        private async Task<RequestResult> RequestAsync(string path, HttpMethod method, Dictionary<string, object> parameters, bool autoCheckServerCode, TimeSpan timeout, CancellationToken ct)
        {
            // 根据提供的超时时间，建立取消request的cts
            CancellationTokenSource cancelOrEndCts = null;
            // Zero and Infinite both mean no timeout: no private source is made and ct is passed
            // straight through. Otherwise a private source is cancelled when the delay elapses,
            // e.g. a 5-second timeout cancels the send after 5 seconds.
            if (timeout != TimeSpan.Zero && timeout != Timeout.InfiniteTimeSpan)
            {
                cancelOrEndCts = new CancellationTokenSource();
                Task.Delay(timeout, cancelOrEndCts.Token)
                    .ContinueWith(t =>
                    {
                        // The finally below cancels the source when the request ends first, which
                        // cancels this delay task. So only a delay that ran to completion cancels
                        // the request.
                        if (t.IsCompleted && !t.IsCanceled)
                        {
                            if (!cancelOrEndCts.IsCancellationRequested)
                            {
                                cancelOrEndCts.Cancel();
                            }
                        }
                    });
            }

            // 如果外部提供了 ct，则ct取消时 也要取消 cancelOrEndCts
            if (ct != CancellationToken.None && cancelOrEndCts != null)
            {
                // Links the caller's token into the private source, because InnerRequestAsync then
                // receives only the private token.
                ct.Register(() =>
                {
                    if (!cancelOrEndCts.IsCancellationRequested)
                    {
                        cancelOrEndCts.Cancel();
                    }
                });
            }

            try
            {
                return await InnerRequestAsync(path, method, parameters, autoCheckServerCode, cancelOrEndCts != null ? cancelOrEndCts.Token : ct);
            }
            finally
            {
                // Cancelling here also stops the pending delay, so it cannot fire after the
                // request has finished.
                if (cancelOrEndCts != null)
                {
                    cancelOrEndCts.Cancel();
                    cancelOrEndCts.Dispose();
                }
            }
        }

        /// <summary>
        /// 发送一条请求
        /// </summary>
        /// <param name="path">请求路径示例"/check_update"</param>
        /// <param name="method">请求METHOD</param>
        /// <param name="parameters">请求的参数,params参数也必须为字符串类型</param>
        /// <param name="autoCheckServerCode">是否根据服务器返回的 Code属性判断表示成功</param>
        /// <param name="ct">取消请求的Token</param>
        /// <returns>请求结果</returns>
        private async Task<RequestResult> InnerRequestAsync(string path, HttpMethod method, Dictionary<string, object> parameters, bool autoCheckServerCode, CancellationToken ct)
        {
            // Building the request can throw before anything is sent. For example, an unsupported
            // method raises ClientNotSupportMethodException, and a dictionary already holding
            // app_name raises ArgumentException.
            HttpRequestMessage request = CreateRequest(path, method, parameters);

            // 发送请求
            HttpResponseMessage response;
            string responseString;
            try
            {
                response = await _reqClient.SendAsync(request, ct);
                responseString = await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                // Any send or read failure, including cancellation and timeout, becomes
                // ClientRequestException with the original exception kept as inner.
                throw new ClientRequestException(ex, request, _debug);
            }

            if (responseString == null)
            {
                responseString = string.Empty;
            }

            // 处理返回的状态码
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                // Any status other than 200 is an error, including other 2xx codes such as 204.
                // Description takes the JSON description field if found, else the first 512
                // characters of the body.
                ClientHttpStatusException httpStatusException = new ClientHttpStatusException(request, _debug) { StatusCode = response.StatusCode };
                var match = _serverDescRegex.Match(responseString);
                if (match.Success)
                {
                    httpStatusException.Description = match.Groups["desc"].Value;
                }
                else
                {
                    httpStatusException.Description = responseString.Substring(0, Math.Min(512, responseString.Length));
                }

                throw httpStatusException;
            }

            if (autoCheckServerCode)
            {
                // 检查服务器的Code
                var serverCodeMatch = _serverCodeRegex.Match(responseString);
                if (serverCodeMatch.Success)
                {
                    // Convert.ToInt32 throws OverflowException for a digit run outside int range.
                    // Only Code 1 passes; for example, "Code": 0 or -3 raises ServerException with
                    // that code and an empty description.
                    int serverCode = Convert.ToInt32(serverCodeMatch.Groups["code"].Value);
                    if (serverCode != 1)
                    {
                        throw new ServerException(serverCode, string.Empty, request, _debug);
                    }
                }
                else
                {
                    // 无 Code 属性
                    throw new ServerException(0, "Code not found.", request, _debug);
                }
            }

            // Data holds the body text. The callers here read only Data, for Countdown.
            return new RequestResult()
            {
                RequestMessage = request,
                ResponseMessage = response,
                Data = responseString
            };
        }

        /// <summary>
        /// 创建请求 HttpRequestMessage 对象, 并且添加默认的参数
        /// </summary>
        /// <param name="path"></param>
        /// <param name="method"></param>
        /// <param name="parameters">所有参数的值必须支持ToString方法</param>
        /// <returns></returns>
        private HttpRequestMessage CreateRequest(string path, HttpMethod method, Dictionary<string, object> parameters)
        {
            RequestOptions reqOptions = CreateRequestOptions(path, parameters);
            string url = reqOptions.HostAndPath;
            HttpContent content = null;

            // 创建一个填充完毕参数的HttpRequest对象...
            if (method == HttpMethod.Get || method == HttpMethod.Delete || method == HttpMethod.Head || method == HttpMethod.Options)
            {
                // GET, DELETE, HEAD and OPTIONS carry the encoded, signed parameters in the URL,
                // e.g. ".../collect/launch?app_name=test&app_version=1.0".
                url += "?" + reqOptions.QueryString;
            }
            else if (method == HttpMethod.Post || method == HttpMethod.Put || method == new HttpMethod("Patch"))
            {
                // POST, PUT and Patch send the same encoded string as a UTF-8 form body. Every
                // other method throws.
                content = new StringContent(reqOptions.QueryString, Encoding.UTF8, "application/x-www-form-urlencoded");
            }
            else
            {
                throw new ClientNotSupportMethodException("Not support method:" + method.Method);
            }

            HttpRequestMessage request = new HttpRequestMessage(method, url);
            // These two headers come from CreateRequestOptions and are present on every request.
            request.Headers.Add(HeaderUserID, reqOptions.GetHeader(HeaderUserID));
            request.Headers.Add(HeaderAuthorization, reqOptions.GetHeader(HeaderAuthorization));

            if (reqOptions.Headers.ContainsKey(HeaderAccept))
            {
                // ParseAdd splits "text/json, application/json" into two Accept entries.
                request.Headers.Accept.ParseAdd(reqOptions.Headers[HeaderAccept]);
            }

            if (reqOptions.Headers.ContainsKey(HeaderUserAgent))
            {
                request.Headers.UserAgent.ParseAdd(reqOptions.Headers[HeaderUserAgent]);
            }

            if (!string.IsNullOrEmpty(_headerFlag))
            {
                request.Headers.Add(HeaderFlag, _headerFlag);
            }

            if (content != null)
            {
                request.Content = content;
            }

            return request;
        }

        /// <summary>
        /// 客户端API请求签名:
        /// a:构建query参数
        /// 任意请求均需带上“app_name”,"app_version"信息。
        /// 除此之外，各个接口还有各自特殊的参数
        /// query参数按名称按字符顺序排列，url编码后作为请求参数发送
        ///
        /// b:生成签名串:
        /// 将未经url编码的query参数用Hash key做HMACSHA256，
        /// 十六进制结果作为请求标头的“Authorization”的值。
        /// 拼接字符串示例:
        ///		app_name=test&app_version=1.0&id=12345
        ///
        /// 请求标头的 "UserID" 使用用户的uuid，没有时使用本机的uuid或fake uuid
        /// </summary>
        private RequestOptions CreateRequestOptions(string path, Dictionary<string, object> parameters)
        {
            // A null dictionary becomes empty, so active pings are signed over only app_name and
            // app_version.
            if (parameters == null)
            {
                parameters = new Dictionary<string, object>();
            }

            // 拼装Host
            string hostAndPath = _reqServer.TrimEnd('/') + "/" + "collect/" + path.TrimStart('/');

            // 拼装Query参数
            parameters.Add(QueryAppName, _appName);
            // Both keys are added to the caller's own dictionary. One that already holds app_name
            // or app_version makes Add throw ArgumentException.
            parameters.Add(QueryAppVer, _appVer);

            // The ordinal sort fixes the order that is signed and sent. For example, {type=1,
            // mac_id=M} plus the app keys gives app_name, app_version, mac_id, type. The URL joins
            // reqServer, trimmed of trailing slashes, with "/collect/" and the path trimmed of
            // leading slashes, so "X/" and "/active" give "X/collect/active".
            var allParameters = parameters
                .OrderBy(i => i.Key, StringComparer.Ordinal)
                .ToArray();

            // 拼装签名字符串
            string queryStringUrlEncoded = CreateHttpParameters(allParameters, true);
            // The signature is computed over the unencoded string while the encoded one is sent.
            // The two texts differ whenever a value has spaces or reserved characters.
            string queryStringWithHashKey = CreateHttpParameters(allParameters, false);

            // 计算签名
            StringBuilder stringBuilder = new StringBuilder();

            byte[] hashValue;
            using (var hmacsha256 = new HMACSHA256(Encoding.UTF8.GetBytes(_authHashKey)))
            {
                // HMAC-SHA256 yields 32 bytes, written below as 64 lowercase hex characters for
                // Authorization.
                hashValue = hmacsha256.ComputeHash(Encoding.UTF8.GetBytes(queryStringWithHashKey));
            }

            foreach (var b in hashValue)
            {
                stringBuilder.Append(b.ToString("x2"));
            }

            Dictionary<string, string> headers = new Dictionary<string, string>();
            // Fallback order: the set uuid, then the newest RZR_ or RZG_ profile folder name,
            // scanned again on each request, then the cached fake id.
            string userID = string.IsNullOrEmpty(_uuid) ? (GetLatestUUIDFromUserProfileFolder() ?? GetFakeUUID()) : _uuid;
            headers.Add(HeaderUserID, userID);
            headers.Add(HeaderAuthorization, stringBuilder.ToString());
            headers.Add(HeaderAccept, "text/json, application/json");

            if (!string.IsNullOrEmpty(_userAgent))
            {
                headers.Add(HeaderUserAgent, _userAgent);
            }

            return new RequestOptions(hostAndPath, queryStringUrlEncoded, headers);
        }

        /// <summary>
        /// 创建用作fake uuid的操作
        /// </summary>
        /// <returns></returns>
        private string GetFakeUUID()
        {
            // Once set, the value is reused, including "FAK_0", so a failed or empty MAC lookup is
            // not retried later.
            if (!string.IsNullOrEmpty(_fakeUUID))
            {
                return _fakeUUID;
            }

            // set initial
            _fakeUUID = "FAK_0";

            try
            {
                string mac = GetDefaultMacAddress();
                if (!string.IsNullOrEmpty(mac))
                {
                    // Gives "FAK_" followed by the 40 uppercase hex digits of the SHA1 of the MAC
                    // text.
                    _fakeUUID = "FAK_" + Hash(mac);
                }
            }
            catch (Exception ex)
            {
                // A lookup exception keeps "FAK_0" as the id.
                _logger?.Warn(ex, "Get MAC Address failed.");
            }

            return _fakeUUID;
        }

        /// <summary>
        /// 确定计时器的时间间隔是否是有效值
        /// </summary>
        private static bool IsKeepAliveIntervalValid(TimeSpan ts)
        {
            // Zero and negative countdowns are rejected, so a Countdown of 0 cannot make the timer
            // fire back to back.
            return ts.TotalSeconds >= 1 && ts != Timeout.InfiniteTimeSpan;
        }

        /// <summary>
        /// 将所有参数转成 href 参数 name1=Value1&name2=Value2
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="isEnableUrlEncode"></param>
        /// <returns></returns>
        private static string CreateHttpParameters(IEnumerable<KeyValuePair<string, object>> parameters, bool isEnableUrlEncode)
        {
            var stringBuilder = new StringBuilder();

            foreach (var item in parameters)
            {
                stringBuilder.Append(item.Key);
                stringBuilder.Append('=');

                string value;
                // Null values become empty, and other non-strings use ToString, so (int)type 1
                // gives "type=1".
                if (item.Value != null)
                {
                    if (item.Value is string)
                    {
                        value = item.Value as string;
                    }
                    else
                    {
                        value = item.Value.ToString();
                    }
                }
                else
                {
                    value = string.Empty;
                }

                if (isEnableUrlEncode)
                {
                    // Only values are encoded; keys are appended as they are.
                    value = UrlEncode(value);
                }

                stringBuilder.Append(value);
                stringBuilder.Append('&');
            }

            // remove last char
            stringBuilder.Remove(stringBuilder.Length - 1, 1);

            // Callers always pass at least the two app keys, so the trailing '&' removed above is
            // always present.
            return stringBuilder.ToString();
        }

        /// <summary>
        /// 对字符串数据进行url编码
        /// </summary>
        /// <param name="s">要编码的字符串</param>
        /// <returns>编码后的字符串</returns>
        public static string UrlEncode(string s)
        {
            // 32766：由于ESCAPE有长度限制，所以此处引入长度常量值
            const int MAX_LENGTH = 32766;

            // 参数判断
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }

            // 如果字符串长度没有超出所允许的范围，那么就将其转换
            if (s.Length <= MAX_LENGTH)
            {
                // Strings within the limit are escaped in one call.
                return Uri.EscapeDataString(s);
            }

            // Longer strings are escaped in 32766-character slices and joined. For example, 70000
            // characters are escaped as 32766, 32766 and 4468.
            StringBuilder resultSB = new StringBuilder(s.Length * 2);
            int startIndex = 0;
            while (startIndex < s.Length)
            {
                int dSize = Math.Min(s.Length - startIndex, MAX_LENGTH);
                var sPart = s.Substring(startIndex, dSize);
                resultSB.Append(Uri.EscapeDataString(sPart));
                startIndex += sPart.Length;
            }

            return resultSB.ToString();
        }

        /// <summary>
        /// exception 生成hash业务 key拼装规则
        /// （title）+（source）+（detail）转为sha1的hash值
        /// </summary>
        private static string ComputeExceptionHash(string title, string src, string detail)
        {
            var stringBuilder = new StringBuilder();
            // Parts are joined with no separator, and a null part adds nothing.
            stringBuilder.Append(title);
            stringBuilder.Append(src);
            stringBuilder.Append(detail);

            return Hash(stringBuilder.ToString());
        }

        /// <summary>
        /// Sha1 Hash
        /// </summary>
        private static string Hash(string input)
        {
            byte[] bytes;

            using (var sha1 = SHA1.Create())
            {
                bytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(input));
            }

            StringBuilder stringBuilder = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                // SHA1 gives 20 bytes, written as 40 uppercase hex characters. The signature, by
                // contrast, uses lowercase.
                stringBuilder.Append(b.ToString("X2"));
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// 得到最新的uuid
        /// 寻找到最新的uuid
        /// </summary>
        private static string GetLatestUUIDFromUserProfileFolder()
        {
            // e.g. C:\ProgramData\Ixtelin\IxtelinCortex
            string userProfilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Ixtelin\\IxtelinCortex");

            try
            {
                var upDirInfo = new DirectoryInfo(userProfilePath);
                if (upDirInfo.Exists)
                {
                    // look for directories named RZR_ or RZG_
                    DirectoryInfo latestDir = null;
                    // RZR_ folders win over RZG_ ones. Within one prefix the latest LastWriteTime
                    // wins, and the folder name itself is returned as the id.
                    foreach (var dir in upDirInfo.GetDirectories("RZR_*"))
                    {
                        if (latestDir == null || latestDir.LastWriteTime < dir.LastWriteTime)
                        {
                            latestDir = dir;
                        }
                    }

                    if (latestDir == null)
                    {
                        foreach (var dir in upDirInfo.GetDirectories("RZG_*"))
                        {
                            if (latestDir == null || latestDir.LastWriteTime < dir.LastWriteTime)
                            {
                                latestDir = dir;
                            }
                        }
                    }

                    return latestDir != null ? latestDir.Name : null;
                }
            }
            catch
            {
                // Any IO or access failure yields null, so the caller falls back to the fake id.
                return null;
            }

            return null;
        }

        /// <summary>
        /// 获取主网卡(在网络活动流量最高的网卡)的mac地址
        /// 有些机器获取的 mac地址为全0，fake uuid都为 FAK_0
        /// 解决方案：选取已启用的网卡中发送和接收字节数总和最高的网卡
        /// </summary>
        private string GetDefaultMacAddress()
        {
            // Returns the cached MAC without querying interfaces again.
            if (!string.IsNullOrEmpty(_macAddr))
            {
                return _macAddr;
            }

            string macAddr = null;
            long macTotalBytes = 0;

            // 找到全部可用的网卡 寻找网卡中发送和接收字节数最高的网卡
            var allNetworkinterface = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var networkInterface in allNetworkinterface)
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    PhysicalAddress address = networkInterface.GetPhysicalAddress();
                    IPInterfaceStatistics statistics = networkInterface.GetIPStatistics(); // this method throw exception when network is not avaiable

                    // Among up interfaces, the one with the most bytes sent plus received wins.
                    // Ties keep the earlier interface because the comparison is strict.
                    if (string.IsNullOrEmpty(macAddr) || macTotalBytes < statistics.BytesSent + statistics.BytesReceived)
                    {
                        macAddr = address.ToString();
                        macTotalBytes = statistics.BytesSent + statistics.BytesReceived;
                    }
                }
            }

            // 不可用网卡 也要获取
            if (string.IsNullOrEmpty(macAddr))
            {
                // With no usable up interface, the first up-or-testing interface is tried. This
                // fallback is not cached, so the next call scans again.
                macAddr = allNetworkinterface.Where(x =>
                    x.OperationalStatus == OperationalStatus.Up
                    || x.OperationalStatus == OperationalStatus.Testing)
                    .FirstOrDefault()?.GetPhysicalAddress()?.ToString();
            }
            else
            {
                _macAddr = macAddr;
            }

            if (string.IsNullOrEmpty(macAddr)) // 所有网卡都不可用 选取第一张网卡
            {
                // The last resort is the first interface whatever its state. The result is null if
                // the machine reports none.
                macAddr = allNetworkinterface.FirstOrDefault()?.GetPhysicalAddress()?.ToString();
            }

            return macAddr;
        }
    }
}
