/*
 * Keeps an account's devices and scenes on a cloud REST API in step with the host by signing every
 * request with HMAC-SHA256 and polling on a timer. Link stores the token pair, builds the HTTP
 * link, the poll timer and a serial command queue, then runs one poll at once. Each poll beat
 * lists the devices, reads each kept device's status, reads the scenes when they are due, and
 * pushes new or changed nodes through onAdd and onUpdate. Every cloud call runs under one request
 * lock. A generation counter, bumped on each Link, makes work begun under an older link stop
 * early. Commands, scene runs and follow-up reads travel through the queue, so they run one at a
 * time and off the poll thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
/// <summary>
/// SwitchBot cloud platform. Implements the platform contract: a polled, OpenAPI-signed cloud REST face.
/// The account is discovered from the cloud; every device and the scene set thereafter flow through the
/// platform boundary (<see cref="SOLNOTECBaseActions.onAdd"/> / <see cref="SOLNOTECBaseActions.onUpdate"/>).
/// The cloud polling timer, the command queue and the request link are built in <see cref="Link"/>.
/// </summary>
public class SOLNOTECSwitchBot : SOLNOTECBaseActions
{
/// <summary>The SwitchBot OpenAPI v1.1 root; every request path is appended to it.</summary>
public const string cApi = "https://api.switch-bot.com/";

/// <summary>The device-polling period when the host imposes none.</summary>
public const int cDefault = 300;

/// <summary>The floor on the polling period, and the cadence until the cloud has answered - never faster than a minute.</summary>
public const int cMinimum = 60;

/// <summary>SwitchBot's published OpenAPI allowance (requests per day per account).</summary>
public const int cBudget = 7000;

/// <summary>Seconds between state reads while a device is following an isMoving command.</summary>
public const int cFollowSeconds = 5;

/// <summary>Cap on an isMoving follow-up chain, ~1 minute (12 × 5 s).</summary>
public const int cFollowMax = 12;

/// <summary>The timeout of an ordinary cloud request, seconds.</summary>
public const int cTimeout = 15;

/// <summary>The timeout of a sign-in check, seconds.</summary>
public const int cCheckTimeout = 6;

/// <summary>SwitchBot's statusCode for success.</summary>
public const int cOk = 100;

/// <summary>SwitchBot's statusCode for a device offline.</summary>
public const int cOffline = 161;

/// <summary>SwitchBot's statusCode for a hub reporting offline.</summary>
public const int cHubOffline = 171;

/// <summary>The manufacturer every SwitchBot model reports.</summary>
public const string Manufacturer = "SwitchBot";

#region Account

/// <summary>
/// Guards _devices. Snapshots are copied under it, so callers can enumerate while a beat adds
/// nodes.
/// </summary>
private readonly object _devicesLock = new object();
/// <summary>
/// Serialises whole Link calls. It is always taken before _requestLock and never inside it.
/// </summary>
private readonly object _linkLock = new object();
/// <summary>
/// Serialises every use of _http, so only one signed request is in flight and its Answered, Status
/// and Succeeded readings belong to that request. Host pushes raised while it is held are deferred
/// through a go action.
/// </summary>
private readonly object _requestLock = new object();
private readonly List<ISwitchBotDevice> _devices = new List<ISwitchBotDevice>();
/// <summary>
/// Holds at most one pending follow-up timer per device id. A newer follow-up replaces the older
/// one and disposes it.
/// </summary>
private readonly Dictionary<string, SOLNOTECTimer> _followTimers = new Dictionary<string, SOLNOTECTimer>();

private SOLNOTECHttp _http;
private SOLNOTECPolling _polling;
private PCQueue<Action> _queue;
/// <summary>
/// The cadence last given to the poll timer. Link resets it to 0 so that the next restartPolling
/// always starts the timer.
/// </summary>
private int _pollSeconds;
private volatile bool _disposed;
/// <summary>
/// Bumped by every Link. A beat, state read or scene read that captured an older value stops rather
/// than apply answers from the previous link.
/// </summary>
private volatile int _generation;
/// <summary>
/// Set once any request succeeds after the last Link. Until then the poll stays at cMinimum.
/// </summary>
private bool _answered;
private bool _tokenRejected;
/// <summary>
/// Counts consecutive unanswered requests and is reset on success. Only the count reaching exactly
/// 2 takes the fleet offline, so later failures do not repeat it.
/// </summary>
private int _failures;
/// <summary>
/// Set by Link and Refresh, and cleared after an answered scenes read. Scenes are not otherwise
/// re-read on each beat.
/// </summary>
private volatile bool _scenesDue;
private string _token = string.Empty;
private string _secret = string.Empty;
private string _apiUrl = cApi;
private SwitchBotScenes _scenes;

public SOLNOTECSwitchBot()
{
    // Stays 300 s until the host supplies its own period. interval() treats zero or a negative
    // value the same way.
    pollingSeconds = cDefault;
    isCentigrade = true;
}

/// <summary>The account token - the first half of the sign-in pair.</summary>
public string token { get { return _token; } private set { _token = value; } }

/// <summary>The account secret - the second half; signs every cloud request, never sent off this machine.</summary>
public string secret { get { return _secret; } private set { _secret = value; } }

/// <summary>The SwitchBot OpenAPI root - <see cref="cApi"/> in practice.</summary>
public string apiUrl { get { return _apiUrl; } set { _apiUrl = value; } }

/// <summary>The account's scenes.</summary>
public SwitchBotScenes scenes { get { return _scenes; } private set { _scenes = value; } }

/// <summary>The account's discovered devices - a snapshot, safe to enumerate.</summary>
public List<ISwitchBotDevice> devices
{
    // ToList copies under the lock, so the returned list does not change as later beats add
    // devices.
    get { lock (_devicesLock) return _devices.ToList(); }
}

/// <summary>One-line summary - "N devices, M scenes, online flag".</summary>
public override string ToString()
{
    // A null scene set counts as zero scenes.
    return string.Format("{0} devices, {1} scenes, {2}",
        devices.Count, (scenes == null ? 0 : scenes.Names().Count), isOnline);
}

#endregion Account

#region Console

/// <summary>
/// Wires the console sink onto this adapter and every live component - the adapter's own <see cref="SOLNOTECBaseActions.setConsole"/>
/// reaches only its direct fields, and every discovered device, the request wrapper, the command queue and the cloud polling
/// timer are children that otherwise stay silent. One call at debug-on wires them all.
/// </summary>
public void setConsole(Action<string> console)
{
    onConsole = console;
    if (onConsole != null) onConsole(string.Format("SwitchBot adapter: console wired to device, http, queue and polling children ({0})", console != null));
    lock (_devicesLock)
    {
        // Devices discovered later get the sink in applyDevice, which copies onConsole when it
        // creates them.
        foreach (var device in _devices) device.asBase.onConsole = console;
    }
    if (scenes != null) scenes.onConsole = console;
    if (_http != null) _http.onConsole = console;
    if (_queue != null) _queue.onConsole = console;
    if (_polling != null) _polling.onConsole = console;
}

#endregion Console

#region The cloud

/// <summary>
/// Stamps a cloud request: a UUID nonce, the current millisecond clock, and the OpenAPI v1.1 signature
/// (HMAC-SHA256 of <c>token + t + nonce</c>, keyed by the secret, as base64).
/// </summary>
public static Dictionary<string, string> sign(string token, string secret)
{
    // Milliseconds since the Unix epoch as a decimal string, truncated to a whole number.
    var t = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds).ToString();
    var nonce = Guid.NewGuid().ToString();
    byte[] hash;
    // The signed message is token, t and nonce joined with no separators. A null token joins as
    // empty text.
    using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty))) hash = hmac.ComputeHash(Encoding.UTF8.GetBytes((token + t + nonce)));
    // The token goes out as-is in Authorization. The secret only feeds the HMAC and is never among
    // the headers.
    return new Dictionary<string, string>
    {
        { "Authorization", token ?? string.Empty },
        { "t", t },
        { "nonce", nonce },
        { "sign", Convert.ToBase64String(hash) }
    };
}

private SOLNOTECHttp createHttp(int timeout)
{
    if (onConsole != null) onConsole(string.Format("SwitchBot: reaching {0} (timeout {1} s)", apiUrl, timeout));
    var http = new SOLNOTECHttp(false, true) { onConsole = onConsole, onException = onException };
    // Adds a trailing slash when missing, so relative paths such as v1.1/devices append under the
    // root.
    http.Link(apiUrl.EndsWith("/") ? apiUrl : apiUrl + "/", timeout, "application/json; charset=utf-8");
    return http;
}

/// <summary>
/// One signed call on a borrowed link - the answer's <c>body</c> on success, <c>null</c> otherwise.
/// A timeout is a transport fault, not a device verdict, so it never bends link health; that stays
/// the poll's job.
/// </summary>
private JToken request(SOLNOTECHttp http, string method, string path, JObject payload, out int statusCode)
{
    if (onConsole != null) onConsole("SwitchBot " + method + " " + path + " " + (payload == null ? string.Empty : payload.ToString(Formatting.None)));
    statusCode = 0;
    // statusCode stays 0 whenever no body is parsed: no link, no HTTP answer, a failed HTTP
    // status, empty text or unparseable JSON. Callers use 0 to tell "no answer" from a cloud
    // refusal.
    if (http == null) return null;
    var sig = sign(token, secret);
    var raw = method == "POST" ? http.postString(path, (payload == null ? "{}" : payload.ToString(Formatting.None)), sig, "application/json; charset=utf-8")
                          : http.sendString(method, path, null, sig, "application/json; charset=utf-8");
    if (!http.Answered || !http.Succeeded || string.IsNullOrEmpty(raw)) return null;
    JObject body;
    try
    {
        body = JObject.Parse(raw);
        // A missing or non-numeric statusCode reads as 0 and so counts as a refusal.
        statusCode = (int)(SwitchBotJson.number(body["statusCode"]) ?? 0);
        if (statusCode != cOk)
        {
            if (onConsole != null) onConsole(string.Format("SwitchBot {0}: statusCode {1} - {2}", path, statusCode, SwitchBotJson.text(body["message"])));
            return null;
        }
        // An OK answer without a body yields an empty object rather than null, so callers can tell
        // success from failure by null alone.
        return body["body"] ?? new JObject();
    }
    catch (Exception x) { if (onConsole != null) onConsole("SwitchBot " + path + ": unreadable answer (" + x.Message + ")"); }
    return null;
}

/// <summary>
/// Asks whether the account is reachable and the pair is accepted, on a throwaway timeout rather than
/// the poll's link - <c>true</c>/<c>false</c> on a verdict, <c>null</c> when the cloud did not say.
/// </summary>
public bool? checkLogin(string token, string secret)
{
    if (onConsole != null) onConsole("SwitchBot: checking sign-in");
    try
    {
        // A missing half of the pair gives a firm false without touching the network.
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(secret)) return false;
        // A fresh link with the shorter timeout is disposed afterwards, so the check never
        // replaces or disturbs _http.
        using (var http = createHttp(cCheckTimeout))
        {
            // The pair is trimmed as Link trims it, so the pair checked is the pair Link would
            // store.
            http.sendString("GET", "v1.1/devices", null, sign(token.Trim(), secret.Trim()), "application/json; charset=utf-8");
            if (!http.Answered) return null;
            // 401 or 403 is the only rejection verdict. Any other failed status, or no answer,
            // yields null (unknown).
            if (http.Status == (int)HttpStatusCode.Unauthorized || http.Status == (int)HttpStatusCode.Forbidden) return false;
            return http.Succeeded ? true : (bool?)null;
        }
    }
    catch (Exception x) { if (onException != null) onException("SwitchBot sign-in check", x); }
    return null;
}

#endregion The cloud

#region Platform contract

/// <summary>
/// (Re)start on an account sign-in - credentials may have changed since the last one, so reload fresh.
/// Builds the request face and polling timer inside the adapter; every discovered node and the scene
/// set flow through onAdd. A missing token or secret disables the adapter on the spot.
/// </summary>
public void Link(string token, string secret)
{
    if (onConsole != null) onConsole("SwitchBot: linking");
    if (_disposed) return;
    lock (_linkLock)
    {
        if (onBegin != null) onBegin();
        try
        {
            // The old timer goes first. _pollSeconds is then zeroed so the new timer's first
            // restartPolling is not skipped as unchanged.
            if (_polling != null) _polling.Dispose();
            _polling = null;
            _pollSeconds = 0;
            SOLNOTECPolling poll;
            lock (_requestLock)
            {
                if (_disposed) return;
                // A beat that captured the old value sees generation != _generation at its next
                // check and returns.
                _generation++;
                this.token = (token ?? string.Empty).Trim();
                this.secret = (secret ?? string.Empty).Trim();
                _answered = false;
                _tokenRejected = false;
                _failures = 0;
                _scenesDue = true;
                // The previous link is replaced under the request lock, so no request is using it
                // when it is disposed.
                if (_http != null) _http.Dispose();
                _http = createHttp(cTimeout);
                // The queue survives relinks. Commands already queued run against the new link.
                if (_queue == null)
                {
                    _queue = new PCQueue<Action>("SwitchBot command worker", ThreadPriority.Normal, 100);
                    _queue.onConsole = onConsole;
                    _queue.onException = onException;
                    _queue.onDequeued = a => a();   // a strictly serial cloud - commands go one at a time
                }
            }
            // Address is the host part of the link's base URL, or of cApi when there is no base
            // URL.
            Address = new Uri(_http == null ? cApi : _http.BaseURL ?? cApi).Host;
            // The trimmed values are compared, so a pair of whitespace also disables the adapter
            // here.
            if (this.token == string.Empty || this.secret == string.Empty)
            {
                // Without a usable account pair the cloud cannot be reached at all - disable on the spot.
                setAvailable(false);
                if (onError != null) onError("account token and secret are not set");
                if (onInvalidToken != null) onInvalidToken();
            }
            else
            {
                // The first beat runs synchronously inside Link, so devices found in the first
                // answer are added before Link returns. If the beat throws, the fault is reported
                // and polling still starts.
                try { pollOnce(); } catch (Exception x) { if (onException != null) onException("SwitchBot discover", x); }
                isLinked = true;
                // One poll timer for the whole account, floored so a 0/1-second cadence cannot busy-loop.
                poll = new SOLNOTECPolling();
                poll.onConsole = onConsole;
                poll.onException = onException;
                poll.onTimedout = pollOnce;
                // The timer never fires faster than 60 s, and its backoff cadence tops out at 30 ×
                // 60 = 1800 s.
                poll.minimum = cMinimum;
                poll.backoffMaximum = 30 * 60;
                _polling = poll;
                // Cloud pace - keeps the polls within the daily request budget.
                restartPolling();
                // Catches a Dispose that ran during this Link, so the new timer does not outlive
                // the adapter.
                if (_disposed) { poll.Dispose(); _polling = null; }
            }
        }
        catch (Exception x) { if (onException != null) onException("SwitchBot link", x); }
        if (onEnd != null) onEnd();
    }
}

/// <summary>Seconds between polls - the supplied period, never below the cloud-pace floor.</summary>
public int interval()
{
    if (onConsole != null) onConsole("SwitchBot: determining cloud-pace interval");
    // Counts one status call per distinct DeviceId plus one for scenes. Example: 30 ids make 31
    // calls, 31 × 86400 / 7000 = 382.6, rounded up to 383 s, which beats the 300 s default. With
    // 20 ids, 21 calls give 260 s and the 300 s default wins.
    var calls = devices.Select(x => x.DeviceId).Distinct().Count() + 1;  // +1 for the scenes call
    var paced = (int)Math.Ceiling(calls * 86400.0 / cBudget);
    var supplied = pollingSeconds <= 0 ? cDefault : pollingSeconds;
    return Math.Max(supplied, paced);
}

/// <summary>
/// Restart the platform's single poll timer at the cloud-pace cadence once the cloud has answered,
/// else at <see cref="cMinimum"/>. Start() restarts the timer, so calling after an interval change applies it.
/// </summary>
private void restartPolling()
{
    if (onConsole != null) onConsole("SwitchBot: restarting the cloud-pace poll");
    var poll = _polling;
    if (poll == null) return;
    // Before the first success the cadence is the 60 s floor. After it, interval() paces the
    // account.
    var secs = _answered ? interval() : cMinimum;
    // Start restarts the timer, so skipping an equal value keeps each beat from pushing its own
    // next beat further away.
    if (secs == _pollSeconds) return;   // an unchanged cadence restarts nothing - the next beat is already right
    if (_pollSeconds != 0 && onConsole != null) onConsole(string.Format("SwitchBot: poll seconds -> {1} ({0} devices)", devices.Count, secs));
    _pollSeconds = secs;
    poll.Start(secs);
}

/// <summary>
/// One poll beat: discover the devices, then the scenes - all signed, serialised on the request lock -
/// and apply each. Scenes run last, so a tapped room scene is answered from states the same beat just
/// read; unreachable scenes keep the set last seen.
/// </summary>
private void pollOnce()
{
    if (onConsole != null) onConsole("SwitchBot: one poll beat");
    if (_disposed || token == string.Empty) return;
    // Capturing the generation first lets every later step detect a relink during the beat.
    var generation = _generation;
    Action go = null;
    JObject body;
    int discoveryCode;
    bool answered;
    lock (_requestLock)
    {
        if (_disposed || _http == null) return;
        // as JObject turns an OK body of any other shape into null, which is then handled like a
        // refused discovery.
        body = request(_http, "GET", "v1.1/devices", null, out discoveryCode) as JObject;
        // recordVerdict runs under the lock because it reads _http's answer fields for this very
        // request.
        answered = recordVerdict("devices", ref go);
    }
    // The deferred push runs only after the lock is released, since host callbacks may call back
    // into the adapter.
    if (go != null) go();
    if (!answered) return;
    // An answered but refused discovery keeps the whole fleet as it was and marks nothing
    // unavailable.
    if (body == null) { if (onError != null) onError(string.Format("SwitchBot: device discovery failed - using last known (statusCode {0})", discoveryCode)); return; }
    var seen = new HashSet<string>();
    var list = body["deviceList"] as JArray;
    // Entries that are not objects are skipped. A missing deviceList is treated as empty, and then
    // every held device goes unavailable below.
    foreach (var node in (list == null ? Enumerable.Empty<JObject>() : list.OfType<JObject>()))
    {
        if (_disposed || generation != _generation) return;
        var id = SwitchBotJson.text(node["deviceId"]);
        var type = SwitchBotJson.text(node["deviceType"]);
        // Entries with no id, or not brought in by SwitchBotKinds, are skipped and so never land
        // in seen.
        if (id == string.Empty || !SwitchBotKinds.isBroughtIn(type, node)) continue;
        JObject status;
        int code;
        int answer;
        go = null;
        lock (_requestLock)
        {
            if (_disposed || _http == null || generation != _generation) return;
            status = request(_http, "GET", "v1.1/devices/" + Uri.EscapeDataString(id) + "/status", null, out code) as JObject;
            answer = _http.Answered ? _http.Status : 0;
            // A 5xx answer short-circuits past recordVerdict, so a server error on one status read
            // neither counts toward the offline threshold nor changes isOnline.
            answered = answer >= (int)HttpStatusCode.InternalServerError || recordVerdict(SwitchBotJson.text(node["deviceType"]) + " status", ref go);
        }
        if (go != null) go();
        if (!answered) return;
        // Every node sharing the id is marked seen, keeping it available with its last state.
        if (answer >= (int)HttpStatusCode.InternalServerError) { if (onConsole != null) onConsole(string.Format("SwitchBot {0}: HTTP {1} - kept the last state", id, answer)); foreach (var held in devices.Where(x => x.DeviceId == id)) seen.Add(held.ID); continue; }
        // An answered refusal still reaches applyDevice, with a null status and its statusCode,
        // for example 161 for an offline device.
        foreach (var held in applyDevice(node, status, code)) seen.Add(held.ID);
    }
    { var scenesNow = scenes; if (_scenesDue) { pollScenes(generation); } else if (scenesNow != null && !scenesNow.isAvailable) { scenesNow.isAvailable = true; if (onUpdate != null) onUpdate(scenesNow); } }
    // Covers held devices not listed this beat, and those whose apply threw before finishing.
    foreach (var held in devices.Where(x => !seen.Contains(x.ID)))
    {
        // A device that went unanswered this beat goes unavailable and keeps its last state.
        held.asBase.isAvailable = false;
        if (onUpdate != null) onUpdate(held.asBase);
    }
    // Runs after each full beat, so newly found devices can lengthen the cadence.
    restartPolling();
}

/// <summary>
/// Records this beat's verdict on the cloud face: an answered beat re-opens the poll, an unanswered
/// one walks the offline cadence up and, on the second straight failure, marks the fleet unavailable.
/// </summary>
/// <param name="context">Names the failing request in the debug line.</param>
/// <param name="go">Where to hand a deferred host push - the caller runs it once the request lock is free, or <c>null</c> for none.</param>
/// <returns><c>true</c> on an answered beat, <c>false</c> when the cloud did not answer.</returns>
private bool recordVerdict(string context, ref Action go)
{
    if (onConsole != null) onConsole("SwitchBot: recording this beat's verdict on " + context);
    var http = _http;
    if (http == null) return false;
    // Answered and Succeeded both come from the request just made under the request lock.
    if (http.Answered && http.Succeeded)
    {
        _answered = true;
        _tokenRejected = false;
        _failures = 0;
        isOnline = true;   // back on the air
        if (_polling != null) _polling.Succeeded();   // resumes the online cadence
        return true;
    }
    isOnline = false;
    if (_polling != null) _polling.Failed();  // drops down to the backoff cadence
    // A 401 or 403 sets _tokenRejected and does not advance _failures, so a rejected pair alone
    // never triggers goOffline. The host hears onInvalidToken on every such request.
    if (http.Answered)
        if (http.Status == (int)HttpStatusCode.Unauthorized || http.Status == (int)HttpStatusCode.Forbidden)
        {
            // A rejected pair: the push is deferred until the request lock is free - the poll holds it,
            // and a push during that would deadlock.
            _tokenRejected = true;
            go = () => { if (onInvalidToken != null) onInvalidToken(); };
            return false;
        }
    if (onConsole != null) onConsole("SwitchBot: " + context + " - the cloud did not answer (" + (http.Answered ? http.Status.ToString() : http.NoAnswerReason) + ")");
    // Example: two timeouts in a row give counts 1 then 2, and only the second hands back
    // goOffline. A third makes 3 and pushes nothing.
    if (++_failures == 2) go = goOffline;
    return false;
}

/// <summary>
/// Turns one device's status into live state, creating its nodes on first sight. Returns the
/// device nodes touched.
/// </summary>
private List<ISwitchBotDevice> applyDevice(JObject node, JObject body, int code)
{
    if (onConsole != null) onConsole(string.Format("SwitchBot: one device's status in - {0} ({1})", SwitchBotJson.text(node["deviceId"]), code));
    var id = SwitchBotJson.text(node["deviceId"]);
    var made = new List<ISwitchBotDevice>();
    try
    {
        var add = false;
        List<ISwitchBotDevice> held;
        lock (_devicesLock)
        {
            // One device id may yield several nodes. The lookup and the adds happen in one hold of
            // the lock, so a snapshot sees all of them or none.
            held = _devices.Where(x => x.DeviceId == id).ToList();
            if (held.Count == 0) { held = SwitchBotKinds.create(this, node, body); foreach (var z in held) { z.asBase.onConsole = onConsole; z.asBase.onException = onException; _devices.Add(z); } add = held.Count > 0; }
        }
        foreach (var x in held)
        {
            // ToString serves as the change fingerprint: onUpdate fires only when the text differs
            // after apply.
            var was = x.ToString();
            x.apply(node, body, code);
            made.Add(x);
            // New nodes are announced with onAdd after their first apply, so the host first sees
            // them with state.
            if (add) { if (onAdd != null) onAdd(x.asBase); }
            else if (x.ToString() != was) { if (onUpdate != null) onUpdate(x.asBase); }
        }
    }
    catch (Exception x) { if (onException != null) onException("SwitchBot device " + id, x); }
    return made;
}

/// <summary>
/// Reads the account's scene set; scenes that cannot be named are dropped. The scene node is
/// created on the first read that names any scene; later reads update the held set.
/// </summary>
private void pollScenes(int generation)
{
    if (onConsole != null) onConsole("SwitchBot: one scenes read");
    Action go = null;
    JArray body;
    bool answered;
    lock (_requestLock)
    {
        if (_disposed || _http == null || generation != _generation) return;
        // as JArray makes any other body shape null, which yields no names.
        body = request(_http, "GET", "v1.1/scenes", null, out _) as JArray;
        answered = recordVerdict("scenes", ref go);
    }
    if (go != null) go();
    if (!answered) return;
    // Cleared once the cloud answered, even when the list came back empty or refused.
    _scenesDue = false;
    // A scene needs both an id and a name. For example, a scene with an id but a blank name is
    // dropped.
    var named = (body == null ? Enumerable.Empty<JObject>() : body.OfType<JObject>())
        .Select(s => new KeyValuePair<string, string>(SwitchBotJson.text(s["sceneId"]), SwitchBotJson.text(s["sceneName"])))
        .Where(s => s.Key != string.Empty && s.Value != string.Empty).ToList();
    if (scenes == null)
    {
        if (named.Count == 0) return;  // nothing nameable and nothing held - wait for a later beat
        var created = new SwitchBotScenes(this, named);
        created.onConsole = onConsole;
        created.onException = onException;
        scenes = created;
        if (onAdd != null) onAdd(created);
        return;
    }
    // Only a change in availability after apply is announced to the host.
    var was = scenes.isAvailable;
    scenes.apply(named);
    if (was != scenes.isAvailable && onUpdate != null) onUpdate(scenes);
}

/// <summary>Marks the platform online or offline - no-op on no change.</summary>
private void setAvailable(bool online)
{
    if (onConsole != null) onConsole("SwitchBot: setting online state " + online);
    // The filter leaves nodes already in the wanted state untouched, so no duplicate onUpdate is
    // raised.
    foreach (var x in devices.Where(y => y.asBase.isAvailable != online))
    {
        x.asBase.isAvailable = online;
        if (onUpdate != null) onUpdate(x.asBase);
    }
    var sc = scenes;
    if (sc != null && sc.isAvailable != online)
    {
        sc.isAvailable = online;
        if (onUpdate != null) onUpdate(sc);
    }
}

/// <summary>
/// A parameterless method, so recordVerdict can hand it back as the deferred go action.
/// </summary>
private void goOffline()
{
    setAvailable(false);
}

/// <summary>
/// Forces an immediate reconcile on an existing link. Tears nothing down and skips the setup event -
/// the discovered fleet and its state are kept as they are. Signal-only: the poll runs on its own thread.
/// </summary>
public void Refresh()
{
    if (onConsole != null) onConsole("SwitchBot: forcing an immediate reconcile (refresh)");
    // The flag is set before the poke, so the forced beat reads scenes too.
    _scenesDue = true;
    // With no poll timer (before Link, after Dispose, or with no token pair) only the flag is set.
    if (_polling != null) _polling.PollNow();
}

#endregion Platform contract

#region Commands

/// <summary>
/// Hands a command to the serial queue worker - never the poll timer thread, so a slow cloud call
/// cannot hold up the cloud-pace cadence.
/// </summary>
private void enqueue(Action send, string what)
{
    if (onConsole != null) onConsole("SwitchBot: queueing " + what);
    // Read once into a local, so the null check and the enqueue use the same queue.
    var queue = _queue;
    if (queue == null) { if (onConsole != null) onConsole("SwitchBot: no queue - " + what + " dropped"); return; }
    if (!queue.TryEnqueue(send)) if (onConsole != null) onConsole("SwitchBot: queue full - " + what + " dropped");
}

/// <summary>
/// Fires one device command through the serial command worker.
/// </summary>
internal void sendCommand(ISwitchBotDevice device, string command, object value = null)
{
    if (onConsole != null) onConsole(string.Format("SwitchBot: one command in - device {0}, command {1}, value {2}", device.DeviceId, command, value));
    // The lambda discards send's result, so failures surface only through onError.
    enqueue(() => send(device, command, value), command);
    // A device set travelling by this command is read again until it settles.
    if (device.isMoving) followUp(device, cFollowMax);
}

/// <summary>
/// Sends one device command - <c>true</c> on success, <c>false</c> when the cloud refused it,
/// <c>null</c> with no link or no answer; logged and never raised.
/// </summary>
private bool? send(ISwitchBotDevice device, string command, object value)
{
    if (onConsole != null) onConsole("SwitchBot: one command out - device " + device.DeviceId + " " + command);
    // A null value goes as "default". Any other value is formatted with the invariant culture, so
    // 0.5 stays "0.5" rather than "0,5".
    var body = new JObject { ["command"] = command, ["parameter"] = value == null ? (JToken)"default" : System.Convert.ToString(value, CultureInfo.InvariantCulture), ["commandType"] = "command" };
    int statusCode;
    int status;
    lock (_requestLock)
    {
        if (_disposed || _http == null) return null;
        // Success returns from inside the lock. On failure the HTTP status is captured before the
        // lock is released, since the next request would overwrite it.
        if (request(_http, "POST", "v1.1/devices/" + Uri.EscapeDataString(device.DeviceId) + "/commands", body, out statusCode) != null) return true;
        status = _http.Answered ? _http.Status : 0;
    }
    // Status 0 means no HTTP answer at all. An answered failure carries its HTTP status instead.
    if (status == 0) { if (onError != null) onError("SwitchBot: no answer from " + device.asBase.Name + ", command " + command); return null; }
    // 161 or 171 mark this device unavailable at once, without waiting for a poll.
    if (statusCode == cOffline || statusCode == cHubOffline)
    {
        device.asBase.isAvailable = false;
        if (onUpdate != null) onUpdate(device.asBase);
        if (onError != null) onError("SwitchBot: " + device.asBase.Name + " " + (statusCode == cHubOffline ? "is offline (its hub is down)" : "is offline"));
        return false;
    }
    // Names the cloud's statusCode when it gave one, else the HTTP status, for example "HTTP 500".
    if (onError != null) onError("SwitchBot: " + device.asBase.Name + ", command " + command + " failed (" + (statusCode != 0 ? string.Format("statusCode {0}", statusCode) : string.Format("HTTP {0}", status)) + ")");
    return false;
}

/// <summary>
/// Asks for a device's own state a few seconds after an isMoving command was sent - a shutter/blind
/// moves over seconds and a lone read applies the instant it watched, usually catching it mid-travel.
/// One read at a time, counted down; never begun once the adapter is going away.
/// </summary>
private void followUp(ISwitchBotDevice device, int remaining)
{
    if (onConsole != null) onConsole(string.Format("SwitchBot: one follow-up read of device {0} - {1} left", device.DeviceId, remaining));
    // A countdown started at cFollowMax makes at most 12 reads, 5 s apart.
    if (remaining <= 0 || _disposed) return;
    SOLNOTECTimer timer = null;
    timer = new SOLNOTECTimer(() =>
    {
        // A timer that was replaced or cancelled finds another entry, or none, and returns without
        // reading.
        lock (_followTimers) { SOLNOTECTimer current; if (!_followTimers.TryGetValue(device.DeviceId, out current) || !ReferenceEquals(current, timer)) return; _followTimers.Remove(device.DeviceId); }
        timer.Dispose();
        if (_disposed) return;
        // The read goes through the queue, so it waits behind commands and never overlaps them.
        enqueue(() =>
        {
            if (readState(device) && device.isMoving) followUp(device, remaining - 1);  // still travelling - look again
        }, "state read of " + device.DeviceId);
    }, cFollowSeconds, false, false);
    SOLNOTECTimer old;
    // The swap happens under the lock, and the old timer is disposed outside it.
    lock (_followTimers) { _followTimers.TryGetValue(device.DeviceId, out old); _followTimers[device.DeviceId] = timer; }
    if (old != null) old.Dispose();
}

/// <summary>One read of one device's own state, applied through the same path a poll uses - <c>true</c> on an answer.</summary>
private bool readState(ISwitchBotDevice device)
{
    if (onConsole != null) onConsole("SwitchBot: one state read of device " + device.DeviceId);
    int generation = _generation;
    Action go = null;
    JObject body;
    int code;
    bool answered;
    lock (_requestLock)
    {
        if (_disposed || _http == null) return false;
        body = request(_http, "GET", "v1.1/devices/" + Uri.EscapeDataString(device.DeviceId) + "/status", null, out code) as JObject;
        answered = recordVerdict(device.asBase.Name + " status", ref go);
    }
    if (go != null) go();
    // A relink during the read drops its answer.
    if (!answered || generation != _generation) return false;
    foreach (var x in devices.Where(y => y.DeviceId == device.DeviceId))
    {
        var was = x.ToString();
        // apply gets no listing node here, only the status body and code.
        x.apply(null, body, code);
        if (x.ToString() != was && onUpdate != null) onUpdate(x.asBase);
    }
    // Returns true only for an OK object body. A refusal is still applied, but it returns false
    // and ends any follow-up chain.
    return body != null;
}

/// <summary>Sends one scene-execute request through the same sign-in and queue path as a device command.</summary>
internal void executeScene(string scene, string name)
{
    if (onConsole != null) onConsole("SwitchBot: one scene execute in - " + scene + " " + name);
    enqueue(() =>
    {
        int code;
        lock (_requestLock)
        {
            if (_disposed || _http == null) return;
            if (request(_http, "POST", "v1.1/scenes/" + Uri.EscapeDataString(scene) + "/execute", new JObject(), out code) != null) return;
        }
        // Code 0 covers both no HTTP answer and an unreadable answer.
        if (onError != null) onError("SwitchBot: scene " + name + " failed (" + (code != 0 ? string.Format("statusCode {0}", code) : "no answer") + ")");
    }, "scene " + name);
}

#endregion Commands

#region Dispose

/// <summary>Latches the adapter dead and stops the cloud timer and the queue worker out of the host's way.</summary>
public override void Dispose()
{
    if (onConsole != null) onConsole("SwitchBot: full shutdown - latching, stopping cloud timer and command queue worker");
    // Latched first, so every beat, read, follow-up and command that checks _disposed stops from
    // here on.
    _disposed = true;
    if (_polling != null) _polling.Dispose();
    _polling = null;
    lock (_followTimers) { foreach (var x in _followTimers.Values) x.Dispose(); _followTimers.Clear(); }
    // Done under the request lock, so the link is not disposed while a request is using it.
    lock (_requestLock)
    {
        if (_queue != null) _queue.Stop(false);
        _queue = null;
        if (_http != null) _http.Dispose();
        _http = null;
    }
    lock (_devicesLock) _devices.Clear();
    base.Dispose();
}

#endregion Dispose
}
}
