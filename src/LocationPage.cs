/*
 * Produces a self-contained "My Location" HTML page as one string, with the theme's colors filled
 * into its CSS variables, and its embedded script does all the work in the browser. On load and on
 * Refresh, the script first asks ipwho.is for the exit IP and falls back to api.country.is,
 * reshaping that reply into the same field names. Only when an IP record exists does it gather
 * WebRTC candidates and then render. Candidate gathering ends at the end of ICE gathering or after
 * 3 seconds, whichever comes first. The speed test runs only on a button click and is independent
 * of the rest; every part shares state only through element ids.
 */
namespace USExitSwitch
{
    /// <summary>
    /// The in-app "My Location" page: exit IP, location, network owner, a download speed test
    /// and the privacy checks a page can run by itself.
    /// </summary>
    public static class LocationPage
    {
        /// <summary>
        /// Every HTML attribute and JS string uses single quotes, so the verbatim string needs no
        /// doubled quotes. In render, each warning adds one flag: a timezone mismatch, a
        /// datacenter-like network name, or any IPv4 address found in a WebRTC candidate. With no
        /// flags and a known IP timezone, it shows two ok pills; with two or more flags, 'flagged'
        /// is prepended; in every other case, 'check hints' is prepended. Datacenter detection is a
        /// lowercase substring match against DC, so 'hosting' also matches 'webhosting'. Download
        /// speed is bits over elapsed seconds, floored at 0.01 s: 5,000,000 bytes in 2 s gives
        /// 40,000,000 / 1e6 / 2 = 20.0 Mbps.
        /// </summary>
        private const string Template = @"<!doctype html>
<html lang='en'><head><meta charset='utf-8'>
<meta name='viewport' content='width=device-width,initial-scale=1'>
<meta name='color-scheme' content='dark light'>
<title>My Location</title>
<style>
:root{{{VARS}}}
*{box-sizing:border-box}
body{margin:0;background:var(--bg);color:var(--txt);font-family:'Segoe UI',system-ui,sans-serif;font-size:14px}
.wrap{max-width:940px;margin:0 auto;padding:26px 20px 70px}
h1{font-size:22px;margin:0 0 4px;letter-spacing:-.02em}
.sub{color:var(--muted);font-size:12.5px;line-height:1.5}
.grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(250px,1fr));gap:14px;margin-top:20px}
.card{background:var(--card);border:1px solid var(--line);border-radius:14px;padding:16px}
.card h2{font-size:11px;letter-spacing:.09em;text-transform:uppercase;color:var(--muted);margin:0 0 10px;font-weight:650}
.big{font-size:25px;font-weight:650;letter-spacing:-.02em;word-break:break-all}
.row{display:flex;justify-content:space-between;gap:12px;padding:7px 0;border-bottom:1px solid var(--line);font-size:13px}
.row:last-child{border-bottom:0}
.k{color:var(--muted);white-space:nowrap}
.v{text-align:right;word-break:break-word}
.badges{display:flex;flex-wrap:wrap;gap:8px;margin-top:12px}
.pill{padding:5px 11px;border-radius:999px;font-size:11.5px;border:1px solid var(--line);background:var(--card2);color:var(--muted)}
.pill.ok{color:var(--accent);border-color:var(--accent)}
.pill.warn{color:var(--warn);border-color:var(--warn)}
.pill.bad{color:var(--bad);border-color:var(--bad)}
.mono{font-family:Consolas,'Cascadia Mono',monospace}
.bar{height:8px;border-radius:6px;background:var(--card2);overflow:hidden;margin-top:12px;border:1px solid var(--line)}
.bar>i{display:block;height:100%;width:0;background:var(--accent);transition:width .25s}
.actions{display:flex;flex-wrap:wrap;gap:10px;margin-top:18px}
.btn{display:inline-flex;align-items:center;gap:8px;padding:9px 14px;border-radius:10px;background:var(--card2);border:1px solid var(--line);color:var(--txt);text-decoration:none;font-size:12.5px;cursor:pointer;font-family:inherit}
.btn:hover{border-color:var(--accent)}
.btn.primary{background:var(--accent);color:#0c2014;border:0;font-weight:650}
.note{color:var(--muted);font-size:11.5px;margin-top:14px;line-height:1.55}
.err{color:var(--bad)}
.spin{display:inline-block;width:10px;height:10px;border:2px solid var(--muted);border-top-color:transparent;border-radius:50%;animation:s .7s linear infinite;vertical-align:-1px}
@keyframes s{to{transform:rotate(360deg)}}
</style></head>
<body><div class='wrap'>
<h1>My Location</h1>
<div class='sub'>What this browser looks like from outside: exit IP, network owner, speed and the privacy signals a page can read by itself.</div>

<div class='grid'>
  <div class='card'>
    <h2>Exit IP</h2>
    <div class='big mono' id='ip'><span class='spin'></span></div>
    <div class='badges' id='verdict'></div>
  </div>
  <div class='card'>
    <h2>Location</h2>
    <div class='row'><span class='k'>Country</span><span class='v' id='country'>&mdash;</span></div>
    <div class='row'><span class='k'>Region / city</span><span class='v' id='city'>&mdash;</span></div>
    <div class='row'><span class='k'>Coordinates</span><span class='v' id='coords'>&mdash;</span></div>
    <div class='row'><span class='k'>Timezone (IP)</span><span class='v' id='ipTz'>&mdash;</span></div>
  </div>
  <div class='card'>
    <h2>Network owner</h2>
    <div class='row'><span class='k'>ISP / org</span><span class='v' id='org'>&mdash;</span></div>
    <div class='row'><span class='k'>ASN</span><span class='v' id='asn'>&mdash;</span></div>
    <div class='row'><span class='k'>Line type</span><span class='v' id='ipType'>&mdash;</span></div>
    <div class='row'><span class='k'>Domain</span><span class='v' id='domain'>&mdash;</span></div>
  </div>
  <div class='card'>
    <h2>Speed</h2>
    <div class='row'><span class='k'>Latency</span><span class='v' id='lat'>not tested</span></div>
    <div class='row'><span class='k'>Download</span><span class='v' id='dl'>not tested</span></div>
    <div class='bar'><i id='bar'></i></div>
    <div class='actions'><button class='btn primary' id='run'>Run speed test</button></div>
  </div>
</div>

<div class='card' style='margin-top:14px'>
  <h2>Privacy checks</h2>
  <div class='row'><span class='k'>WebRTC leak</span><span class='v' id='webrtc'><span class='spin'></span></span></div>
  <div class='row'><span class='k'>Browser timezone</span><span class='v' id='brTz'>&mdash;</span></div>
  <div class='row'><span class='k'>Timezone match</span><span class='v' id='tz'>&mdash;</span></div>
  <div class='row'><span class='k'>Language</span><span class='v' id='lang'>&mdash;</span></div>
  <div class='row'><span class='k'>Screen</span><span class='v' id='screen'>&mdash;</span></div>
  <div class='row'><span class='k'>Cores / memory</span><span class='v' id='hw'>&mdash;</span></div>
</div>

<div class='actions'>
  <a class='btn' id='lWhoer' target='_blank' rel='noreferrer'>Full check on whoer.net</a>
  <a class='btn' id='lIpinfo' target='_blank' rel='noreferrer'>ipinfo.io</a>
  <a class='btn' id='lAbuse' target='_blank' rel='noreferrer'>AbuseIPDB</a>
  <a class='btn' id='lBlack' target='_blank' rel='noreferrer'>Blacklist check</a>
  <button class='btn' id='again'>Refresh</button>
</div>

<div class='note' id='note'>Line type and the badges are local heuristics from the network name, not a blocklist lookup. Use the blacklist button for that.</div>
</div>
<script>
var $ = function(i){ return document.getElementById(i); };
var DC = ['amazon','aws','google','microsoft','azure','digitalocean','ovh','hetzner','linode','vultr','m247','contabo','leaseweb','choopa','hostwinds','hosting','server','cloud','datacenter','colocation','psychz','quadranet','oracle','alibaba','tencent','racknerd','hostpapa','colocrossing','sharktech','frantech','buyvm','kimsufi','soyoustart','hivelocity','hostkey','melbicom','zenlayer','equinix','vps','dedicated','bare metal'];

function setText(id, v){ var e = $(id); if (e) e.textContent = (v === undefined || v === null || v === '') ? '\u2014' : v; }
function badge(text, cls){ return '<span class=\'pill ' + cls + '\'>' + text + '</span>'; }

function looksDatacenter(org){
  var s = (org || '').toLowerCase();
  for (var i = 0; i < DC.length; i++) { if (s.indexOf(DC[i]) >= 0) return true; }
  return false;
}

async function loadIp(){
  var data = null;
  var why = [];
  try {
    var r = await fetch('https://ipwho.is/', { cache: 'no-store' });
    var j = await r.json();
    if (j && j.success !== false) data = j; else why.push('ipwho.is: no data');
  } catch (e) { why.push('ipwho.is: ' + (e && e.message ? e.message : e)); }
  if (!data) {
    try {
      var r2 = await fetch('https://api.country.is/', { cache: 'no-store' });
      var j2 = await r2.json();
      data = { ip: j2.ip, country: j2.country, country_code: j2.country, connection: {} };
    } catch (e2) { why.push('country.is: ' + (e2 && e2.message ? e2.message : e2)); }
  }
  if (!data) {
    $('ip').innerHTML = '<span class=\'err\'>Could not detect the exit IP</span>' +
      '<div style=\'font-size:11px;color:var(--muted);margin-top:8px;font-weight:400\'>' + why.join(' | ') + '</div>';
    return null;
  }
  return data;
}

async function webrtc(){
  return new Promise(function(resolve){
    try {
      var pc = new RTCPeerConnection({ iceServers: [{ urls: 'stun:stun.l.google.com:19302' }] });
      var found = [];
      pc.createDataChannel('x');
      pc.onicecandidate = function(e){
        if (!e.candidate) { try { pc.close(); } catch (x) {} resolve(found); return; }
        var m = /([0-9]{1,3}(?:\.[0-9]{1,3}){3})/.exec(e.candidate.candidate);
        if (m && found.indexOf(m[1]) < 0) found.push(m[1]);
      };
      pc.createOffer().then(function(o){ return pc.setLocalDescription(o); }).catch(function(){ resolve([]); });
      setTimeout(function(){ try { pc.close(); } catch (x) {} resolve(found); }, 3000);
    } catch (e) { resolve([]); }
  });
}

function render(data, tzInfo, leaks){
  if (data.ip) setText('ip', data.ip);
  var cc = data.country_code || data.country || '';
  setText('country', data.country || cc);
  var region = data.region || '';
  var city = data.city || '';
  setText('city', [region, city].filter(Boolean).join(' / '));
  if (data.latitude && data.longitude) setText('coords', data.latitude + ', ' + data.longitude);
  var ipTz = (data.timezone && data.timezone.id) ? data.timezone.id : (data.timezone || '');
  setText('ipTz', ipTz);

  var c = data.connection || {};
  var org = c.isp || c.org || c.organization || data.org || '';
  setText('org', org);
  setText('asn', c.asn ? ('AS' + c.asn) : '');
  setText('domain', c.domain || '');
  var dc = looksDatacenter(org + ' ' + (c.domain || ''));
  setText('ipType', dc ? 'Datacenter / hosting' : 'Looks residential');

  var browserTz = Intl.DateTimeFormat().resolvedOptions().timeZone || '';
  setText('brTz', browserTz);
  setText('lang', navigator.language || '');
  if (navigator.hardwareConcurrency) setText('hw', navigator.hardwareConcurrency + ' / ' + (navigator.deviceMemory || '?'));

  var tzOk = ipTz && browserTz && ipTz === browserTz;
  setText('tz', ipTz ? (tzOk ? 'match' : 'MISMATCH (suspicious)') : 'unknown');

  var leakList = leaks || [];
  var leakEl = $('webrtc');
  leakEl.style.color = leakList.length ? 'var(--warn)' : 'var(--accent)';
  leakEl.textContent = leakList.length ? ('exposed ' + leakList.join(', ')) : 'no local IP exposed';

  var flags = 0;
  var badges = '';
  if (ipTz && browserTz && !tzOk) { flags++; badges += badge('timezone mismatch', 'warn'); }
  if (dc) { flags++; badges += badge('datacenter IP', 'warn'); }
  if (leakList.length) { flags++; badges += badge('webrtc leak', 'bad'); }
  if (!ipTz) { badges += badge('no timezone data', 'warn'); }
  if (flags === 0 && ipTz) badges = badge('clean signals', 'ok') + badge('residential-looking', 'ok');
  else if (flags >= 2) badges = badge('flagged', 'bad') + badges;
  else badges = badge('check hints', 'warn') + badges;
  $('verdict').innerHTML = badges;

  if (data.ip) {
    $('lIpinfo').href = 'https://ipinfo.io/' + data.ip;
    $('lAbuse').href = 'https://www.abuseipdb.com/check/' + data.ip;
    $('lBlack').href = 'https://mxtoolbox.com/SuperTool.aspx?action=blacklist%3a' + data.ip;
  }
}

async function runSpeed(){
  var btn = $('run');
  btn.disabled = true; btn.textContent = 'Testing\u2026';
  $('lat').textContent = '\u2026';
  $('dl').textContent = '0.0 Mbps';
  $('bar').style.width = '0%';
  try {
    var t0 = performance.now();
    await fetch('https://speed.cloudflare.com/__down?bytes=0', { cache: 'no-store' });
    setText('lat', Math.round(performance.now() - t0) + ' ms');

    var total = 5000000;
    var res = await fetch('https://speed.cloudflare.com/__down?bytes=' + total, { cache: 'no-store' });
    var reader = res.body.getReader();
    var got = 0, start = performance.now();
    while (true) {
      var chunk = await reader.read();
      if (chunk.done) break;
      got += chunk.value.length;
      var secs = Math.max((performance.now() - start) / 1000, 0.01);
      var mbps = (got * 8 / 1000000) / secs;
      $('dl').textContent = mbps.toFixed(1) + ' Mbps';
      $('bar').style.width = Math.min(100, (got / total) * 100) + '%';
    }
    var secs2 = Math.max((performance.now() - start) / 1000, 0.01);
    $('dl').textContent = ((got * 8 / 1000000) / secs2).toFixed(1) + ' Mbps';
  } catch (e) {
    $('dl').textContent = 'test failed';
  }
  btn.disabled = false; btn.textContent = 'Run speed test again';
}

async function refresh(){
  $('verdict').innerHTML = '';
  $('ip').innerHTML = '<span class=\'spin\'></span>';
  var data = await loadIp();
  if (!data) return;
  var leaks = await webrtc();
  render(data, null, leaks);
}

$('run').addEventListener('click', runSpeed);
$('again').addEventListener('click', refresh);
refresh();
</script></body></html>";

        /// <summary>Build the page HTML with the theme's colors.</summary>
        public static string Build(string theme)
        {
            // Only the exact, case-sensitive string "light" selects the light palette; null,
            // "Light" or any other value falls through to the dark one.
            bool light = theme == "light";
            // Both palettes define the same nine custom properties, which are the full set the
            // stylesheet reads through var(). The script also reads --accent and --warn for the
            // WebRTC line color. Each entry ends with a semicolon, so the list can sit directly
            // inside the :root rule with nothing added around it.
            string vars = light
                ? "--bg:#f5f7f9;--card:#ffffff;--card2:#f1f3f5;--txt:#202124;--muted:#5f6368;--line:#dfe3e8;--accent:#188c54;--warn:#a06d00;--bad:#c0392b;"
                : "--bg:#0b0d11;--card:#12161d;--card2:#161c25;--txt:#e8ecf4;--muted:#94a0b4;--line:#232c39;--accent:#2ecc71;--warn:#f1c40f;--bad:#e74c3c;";
            // The template writes the root rule as :root{{{VARS}}}, and Replace matches the inner
            // {{VARS}}, leaving one brace on each side. For example, the dark theme yields
            // :root{--bg:#0b0d11;...;--bad:#e74c3c;}. Only double-brace tokens are replaced, so
            // the single braces in the CSS and script stay as written. Strings are immutable, so
            // Template itself is unchanged and each call returns a new page.
            return Template.Replace("{{VARS}}", vars).Replace("{{ACCENT}}", light ? "#188c54" : "#2ecc71");
        }
    }
}
