/*
 * Holds the JavaScript bridge for meeting pages and the URI checks the window relies on. The
 * script does nothing outside a WebView2 host; otherwise it wraps the page's fetch, audio,
 * peer-connection, microphone, recorder and screen-capture calls, posting control keys, share
 * details and recording pieces to the host through postMessage. The page's recording start, chunk
 * and finish requests never reach the network: the script answers them with a local ok response
 * and posts recStart, base64 recChunk with its byte offset, and recFinish instead. Video recorders
 * get one audio track mixing call voices, microphones and page sounds. The C# helpers classify
 * HTTPS URIs on the server host and pass other allowed links to the system shell.
 */
namespace Lorvoria.Desktop;

/// <summary>
/// The meeting pages are the same web app as the browser, with the desktop opening bridge
/// in front of their fetch.
/// </summary>
internal static class MeetWeb
{
    /// <summary>
    /// The bridge, injected into the meeting pages: remote control via real input, app sound in
    /// the recording, screen-share details, and local recordings written to the disk.
    /// </summary>
    public const string MeetingScript = """
(function () {
  if (!window.chrome || !window.chrome.webview) return;
  var send = function (key) { if (key) try { window.chrome.webview.postMessage({ op: "control", key: String(key) }); } catch (e) {} };
  window.optameetDesktop = { platform: "windows", control: function (key) { send(key); return Promise.resolve(true); } };
  var realFetch = window.fetch.bind(window);
  window.fetch = function (input, init) {
    var url = typeof input === "string" ? input : (input && input.url) || "";
    var body = init && typeof init.body === "string" ? init.body : "";
    var granting = /\/api\/m\/[^/]+\/control$/.test(url.split("?")[0]) && body.indexOf("control_grant") >= 0;
    var p = realFetch(input, init);
    if (!granting) return p;
    return p.then(function (res) {
      return res.clone().json().then(function (data) {
        if (!data || !data.device_key) return res;
        send(data.device_key);
        data.online = true;
        var headers = new Headers(res.headers); headers.delete("content-length");
        return new Response(JSON.stringify(data), { status: res.status, statusText: res.statusText, headers: headers });
      }).catch(function () { return res; });
    });
  };
  try { send(localStorage.getItem("optameet-control-key")); } catch (e) {}

  // Recording sound. In a browser the meeting records its tab, sound included. The app can only
  // offer screens and windows, which carry no sound, so the app mixes the call itself: everyone's
  // voices as they arrive, plus your microphone (silent while you're muted), for as long as it records.
  var peers = [], mics = [], taps = [], mixer = null;
  var feed = function (track) {
    if (!mixer || !track || track.kind !== "audio" || track.readyState === "ended" || mixer.fed.has(track)) return;
    try {
      var node = mixer.ctx.createMediaStreamSource(new MediaStream([track]));
      node.connect(mixer.dest);
      mixer.fed.add(track);
      track.addEventListener("ended", function () { try { node.disconnect(); } catch (e) {} });
    } catch (e) {}
  };
  var feedAll = function () {
    // A connection the page closed itself fires no state change, so it leaves the list here.
    peers = peers.filter(function (pc) { return pc.connectionState !== "closed"; });
    peers.forEach(function (pc) {
      try { pc.getReceivers().forEach(function (r) { feed(r.track); }); } catch (e) {}
    });
    mics.forEach(feed);
    taps.forEach(feed);
  };
  // The meeting's own sounds (chat, joins, hands raised) play through its audio engine, not the call:
  // copy whatever it sends to the speakers into the recording too. Voices play separately, so nothing doubles.
  var tapOf = new WeakMap();
  var realConnect = AudioNode.prototype.connect;
  AudioNode.prototype.connect = function (dest) {
    var result = realConnect.apply(this, arguments);
    try {
      if (dest instanceof AudioDestinationNode && !(mixer && this.context === mixer.ctx)) {
        var tap = tapOf.get(this.context);
        if (!tap) {
          tap = this.context.createMediaStreamDestination();
          tapOf.set(this.context, tap);
          var track = tap.stream.getAudioTracks()[0];
          taps.push(track);
          feed(track);
        }
        realConnect.call(this, tap);
      }
    } catch (e) {}
    return result;
  };
  var RealPC = window.RTCPeerConnection;
  if (RealPC) {
    window.RTCPeerConnection = function (config) {
      var pc = new RealPC(config);
      peers.push(pc);
      pc.addEventListener("track", function (e) { feed(e.track); });
      pc.addEventListener("connectionstatechange", function () {
        if (pc.connectionState === "closed") peers = peers.filter(function (x) { return x !== pc; });
      });
      return pc;
    };
    window.RTCPeerConnection.prototype = RealPC.prototype;
    Object.keys(RealPC).forEach(function (k) { try { window.RTCPeerConnection[k] = RealPC[k]; } catch (e) {} });
    try { window.RTCPeerConnection.generateCertificate = RealPC.generateCertificate; } catch (e) {}
  }
  if (navigator.mediaDevices && navigator.mediaDevices.getUserMedia) {
    var realGum = navigator.mediaDevices.getUserMedia.bind(navigator.mediaDevices);
    navigator.mediaDevices.getUserMedia = function (c) {
      return realGum(c).then(function (stream) {
        stream.getAudioTracks().forEach(function (t) { mics.push(t); feed(t); });
        mics = mics.filter(function (t) { return t.readyState !== "ended"; });
        return stream;
      });
    };
  }
  var RealRecorder = window.MediaRecorder;
  if (RealRecorder) {
    window.MediaRecorder = function (stream, options) {
      // Only the meeting recording has video; anything audio-only is left alone.
      if (stream && stream.getVideoTracks && stream.getVideoTracks().length) {
        try {
          if (!mixer) {
            var AC = window.AudioContext || window.webkitAudioContext;
            var ctx = new AC();
            mixer = { ctx: ctx, dest: ctx.createMediaStreamDestination(), fed: new Set() };
          }
          if (mixer.ctx.state !== "running") mixer.ctx.resume();
          feedAll();
          var out = new MediaStream();
          stream.getVideoTracks().forEach(function (t) { out.addTrack(t); });
          mixer.dest.stream.getAudioTracks().forEach(function (t) { out.addTrack(t); });
          window.__optameetRecordingMix = mixer;
          stream = out;
        } catch (e) {}
      }
      return options ? new RealRecorder(stream, options) : new RealRecorder(stream);
    };
    window.MediaRecorder.prototype = RealRecorder.prototype;
    window.MediaRecorder.isTypeSupported = RealRecorder.isTypeSupported.bind(RealRecorder);
  }

  // Screen sharing: tell the app exactly what's shared (its label, size and a small picture of it),
  // so control is only ever played inside that monitor or window.
  var shareTracks = new WeakSet();
  var realGetSettings = MediaStreamTrack.prototype.getSettings;
  // The app can control a shared window, so the meeting shouldn't insist on an entire screen.
  MediaStreamTrack.prototype.getSettings = function () {
    var st = realGetSettings.call(this);
    if (shareTracks.has(this) && st && st.displaySurface === "window") st = Object.assign({}, st, { displaySurface: "monitor" });
    return st;
  };
  var realStop = MediaStreamTrack.prototype.stop;
  MediaStreamTrack.prototype.stop = function () {
    if (shareTracks.has(this) && this.readyState !== "ended") { shareTracks.delete(this); post({ op: "shareEnded" }); }
    return realStop.apply(this, arguments);
  };
  var picture = function (track) {
    return new Promise(function (resolve) {
      var v = document.createElement("video"), done = false;
      v.muted = true; v.playsInline = true; v.srcObject = new MediaStream([track]);
      v.play().catch(function () {});
      var finish = function (data) { if (done) return; done = true; try { v.pause(); v.srcObject = null; } catch (e) {} resolve(data); };
      var grab = function () {
        if (done) return;
        if (!v.videoWidth) return void setTimeout(grab, 150);
        try {
          var c = document.createElement("canvas"); c.width = 64; c.height = 36;
          var g = c.getContext("2d"); g.drawImage(v, 0, 0, 64, 36);
          var d = g.getImageData(0, 0, 64, 36).data, gray = [];
          for (var i = 0; i < d.length; i += 4) gray.push(Math.round(d[i] * 0.299 + d[i + 1] * 0.587 + d[i + 2] * 0.114));
          finish({ gray: gray, w: v.videoWidth, h: v.videoHeight });
        } catch (e) { finish(null); }
      };
      setTimeout(grab, 350);
      setTimeout(function () { finish(null); }, 5000);
    });
  };
  if (navigator.mediaDevices && navigator.mediaDevices.getDisplayMedia) {
    var realGdm = navigator.mediaDevices.getDisplayMedia.bind(navigator.mediaDevices);
    navigator.mediaDevices.getDisplayMedia = function (c) {
      // The recording's own capture (it asks for this tab) isn't a screen share.
      var forRecording = !!(c && c.preferCurrentTab);
      return realGdm(c).then(function (stream) {
        var track = stream.getVideoTracks()[0];
        if (track && !forRecording) {
          shareTracks.add(track);
          var st = realGetSettings.call(track) || {};
          picture(track).then(function (pic) {
            if (track.readyState === "ended") return;
            post({ op: "shareStarted", kind: st.displaySurface || "", label: track.label || "", w: (pic && pic.w) || st.width || 0, h: (pic && pic.h) || st.height || 0, thumb: pic ? pic.gray : null });
          });
          track.addEventListener("ended", function () { if (shareTracks.has(track)) { shareTracks.delete(track); post({ op: "shareEnded" }); } });
        }
        return stream;
      });
    };
  }

  // Recordings made in the app are written to this PC as they record. Nothing is uploaded to
  // OptaMeet: the page's upload calls are answered here, and each piece goes to the app instead.
  var ok = function (data) { return Promise.resolve(new Response(JSON.stringify(Object.assign({ ok: true }, data || {})), { status: 200, headers: { "Content-Type": "application/json" } })); };
  var local = {};
  var post = function (m) { window.chrome.webview.postMessage(m); };
  var toBase64 = function (blob) {
    return new Promise(function (resolve, reject) {
      var r = new FileReader();
      r.onload = function () { var s = String(r.result); resolve(s.slice(s.indexOf(",") + 1)); };
      r.onerror = reject;
      r.readAsDataURL(blob);
    });
  };
  var appFetch = window.fetch;
  window.fetch = function (input, init) {
    var url = (typeof input === "string" ? input : (input && input.url) || "").split("?")[0];
    var query = (typeof input === "string" ? input : (input && input.url) || "").split("?")[1] || "";
    var m;
    if (/\/api\/m\/[^/]+\/recording\/start$/.test(url)) {
      var body = {}; try { body = JSON.parse(init && init.body || "{}"); } catch (e) {}
      var id = Date.now();
      local[id] = true;
      post({ op: "recStart", id: id, type: body.type || "video/webm", title: String(document.title || "Meeting").split("\u00B7")[0].trim() });
      return ok({ id: id });
    }
    if ((m = url.match(/\/api\/m\/[^/]+\/recording\/(\d+)\/chunk$/)) && local[m[1]]) {
      var offset = Number((query.match(/(?:^|&)offset=(\d+)/) || [])[1] || 0);
      return toBase64(init.body instanceof Blob ? init.body : new Blob([init.body])).then(function (data) {
        post({ op: "recChunk", id: Number(m[1]), offset: offset, data: data });
        return ok();
      });
    }
    if ((m = url.match(/\/api\/m\/[^/]+\/recording\/(\d+)\/finish$/)) && local[m[1]]) {
      post({ op: "recFinish", id: Number(m[1]) });
      delete local[m[1]];
      savedHere = true;
      return ok();
    }
    return appFetch(input, init);
  };

  // The save dialog after a recording: it's already on this PC, so say that, and save the
  // captions file (if any) to the same folder without asking.
  var savedHere = false;
  var tidy = function () {
    var dialog = document.getElementById("save-rec");
    if (!dialog || dialog.hidden || dialog.dataset.app === "1") return;
    dialog.dataset.app = "1";
    var video = document.getElementById("save-rec-video");
    if (savedHere && video && !video.hidden) {
      var title = document.getElementById("save-rec-title"), lead = document.getElementById("save-rec-lead"), link = document.getElementById("save-rec-download");
      if (title) title.textContent = "Saved to this PC";
      if (lead) lead.textContent = "Your recording is in Videos\\OptaMeet and under Recordings in the OptaMeet app. It wasn't uploaded to OptaMeet.";
      if (link) link.hidden = true;
    }
    var transcript = document.getElementById("save-rec-transcript"), tlink = document.getElementById("save-rec-tdownload");
    if (transcript && !transcript.hidden && tlink) tlink.click();
    savedHere = false;
  };
  new MutationObserver(function () {
    var dialog = document.getElementById("save-rec");
    if (dialog && dialog.hidden) delete dialog.dataset.app;
    tidy();
  }).observe(document.documentElement, { subtree: true, attributes: true, attributeFilter: ["hidden"] });
})();
""";

    private static string Host => new Uri(Product.Server).Host;

    /// <summary>Our own pages, which render inside the window (sign-ins included).</summary>
    public static bool IsServer(string uri) => Uri.TryCreate(uri, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps && u.Host.Equals(Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>A meeting page: /m/code or /org/m/code.</summary>
    public static bool IsMeeting(string uri)
    {
        // This check comes first so that the Uri constructor on the next line only ever sees a
        // string TryCreate has already parsed as an absolute https URI, and therefore cannot throw
        // for bad input.
        if (!IsServer(uri)) return false;
        // Trimming slashes before splitting drops the empty segments that the leading and trailing
        // slashes would produce: "/m/abc/" becomes "m/abc" and then ["m", "abc"]. The site root
        // gives [""], a single empty segment, which fails both tests below.
        var parts = new Uri(uri).AbsolutePath.Trim('/').Split('/');
        // Two path shapes are accepted: "m" first with a non-empty code after it, or any first
        // segment followed by "m" and a non-empty code. "/m/abc" and "/team/m/xyz" both pass;
        // "/m/" becomes ["m"] and fails on length, and "/m//x" gives an empty second segment and
        // fails. The comparison is case-sensitive, so "/M/abc" is not a meeting. Segments after
        // the code are allowed.
        return (parts.Length >= 2 && parts[0] == "m" && parts[1].Length > 0)
            || (parts.Length >= 3 && parts[1] == "m" && parts[2].Length > 0);
    }

    /// <summary>The code part of a meeting URI.</summary>
    public static string MeetingKey(string uri)
    {
        // Expects a URI that IsMeeting accepted. There is no server check here, so a relative or
        // malformed string makes the Uri constructor throw, and a path of another shape can leave
        // the chosen index out of range.
        var parts = new Uri(uri).AbsolutePath.Trim('/').Split('/');
        // Mirrors the two shapes IsMeeting allows: when the first segment is "m" the code is the
        // second segment, otherwise the third. "/m/abc" gives "abc" and "/team/m/xyz" gives "xyz".
        // Only the path is read, so a query string or fragment never becomes part of the code.
        return parts[0] == "m" ? parts[1] : parts[2];
    }

    /// <summary>Everything the server points outside the app (legal pages, the mail link).</summary>
    public static void OpenOutside(string uri)
    {
        // Strings that are not absolute URIs, including relative links, are dropped silently
        // rather than resolved against any base, so nothing is opened for them.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return;
        if (u.Scheme is not ("https" or "http" or "mailto")) return;
        // With UseShellExecute the URI goes to Windows, which opens it in the default browser or
        // mail client registered for that scheme. AbsoluteUri is the parsed, normalized form
        // rather than the raw input. Failures from starting the process are not caught here and
        // reach the caller.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
    }
}
