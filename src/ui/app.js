'use strict';
const $ = id => document.getElementById(id);
const wv = window.chrome && window.chrome.webview;
const pending = new Map();
let nextId = 1;
let settings = {};
let systemDark = true;
let signedIn = false;
let devices = [];
const openIds = new Set();

function call(op, args) {
  if (!wv) return Promise.reject('RenbeLix is not running.');
  return new Promise((resolve, reject) => {
    const id = nextId++;
    pending.set(id, { resolve, reject });
    wv.postMessage({ id, op, args: args || {} });
  });
}

if (wv) wv.addEventListener('message', e => {
  const m = e.data || {};
  if (m.event) return onEvent(m);
  const p = pending.get(m.id);
  if (!p) return;
  pending.delete(m.id);
  if (m.error != null) p.reject(String(m.error));
  else p.resolve(m.result);
});

function onEvent(m) {
  switch (m.event) {
    case 'signedOut': showSignIn(); break;
    case 'remoteClosed': openIds.delete(m.id); renderDevices(); break;
    case 'recordings':
    case 'meetingClosed': loadLocal().catch(err => say($('recMsg'), String(err), true)); break;
    case 'openLink': run(signedIn ? $('meetMsg') : $('loginMsg'), () => join(m.url)); break;
    case 'update': showUpdate(m.status || {}); break;
  }
}

function say(el, text, bad) {
  el.textContent = text || '';
  el.className = 'msg' + (bad ? ' err' : '');
  el.hidden = !text && el.id === 'msg';
}

// Runs an action and shows its text, or its error, in the status line `out`.
async function run(out, fn) {
  say(out, '');
  try {
    const text = await fn();
    if (typeof text === 'string') say(out, text);
  } catch (e) {
    say(out, (e && e.message) || String(e), true);
  }
}

function act(b, out, fn) {
  b.addEventListener('click', async e => {
    e.preventDefault();
    b.disabled = true;
    await run(out, fn);
    b.disabled = false;
  });
  return b;
}

function el(tag, text, cls) {
  const n = document.createElement(tag);
  if (text != null) n.textContent = text;
  if (cls) n.className = cls;
  return n;
}

function row(title, sub, buttons) {
  const r = el('div', null, 'row');
  const t = el('div', title);
  t.append(el('br'), sub);
  r.append(t, ...buttons);
  return r;
}

function button(label, out, fn) {
  const b = el('button', label);
  b.type = 'button';
  return act(b, out, fn);
}

function list(box, items, empty, make) {
  box.replaceChildren(...(items.length ? items.map(make) : [el('p', empty, 'muted')]));
}

const size = n => n >= 1e9 ? (n / 1e9).toFixed(1) + ' GB'
  : n >= 1e6 ? (n / 1e6).toFixed(1) + ' MB' : Math.ceil((n || 0) / 1e3) + ' KB';

async function api(method, path) {
  const r = await call('api', { method, path });
  if (r.error) throw r.error;
  return r.data || {};
}

function applyTheme() {
  const light = settings.theme === 'light' || (settings.theme === 'system' && !systemDark);
  document.body.classList.toggle('light', light);
}

function showSignIn() {
  signedIn = false;
  devices = [];
  openIds.clear();
  $('dash').hidden = $('acct').hidden = $('logout').hidden = true;
  $('signin').hidden = false;
}

function showDash(email) {
  signedIn = true;
  $('who').textContent = email || '';
  $('signin').hidden = true;
  $('dash').hidden = $('acct').hidden = $('logout').hidden = false;
  run($('devMsg'), loadDevices);
  run($('recMsg'), loadLocal);
  run($('recMsg'), loadServer);
  run($('updMsg'), async () => showUpdate(await call('updateStatus')));
}

// Devices
async function loadDevices() {
  devices = (await api('GET', '/devices')).devices || [];
  renderDevices();
}

function renderDevices() {
  const out = $('devMsg');
  list($('devices'), devices, 'No devices yet.', d => {
    const sub = el('small', d.online ? 'online' : 'offline', d.online ? 'on' : '');
    if (openIds.has(d.id)) sub.textContent += ' · open';
    const buttons = [
      button('Connect', out, async () => {
        await call('remote', { id: d.id, name: d.name });
        openIds.add(d.id);
        renderDevices();
      }),
      button('Copy ID', out, async () => {
        await call('copy', { text: String(d.id) });
        return 'Device ID copied.';
      }),
    ];
    if (d.access_code) buttons.push(button('Copy access code', out, async () => {
      await call('copySecret', { text: d.access_code, clearAfter: 30 });
      return 'Access code copied. It is cleared from the clipboard in 30 seconds.';
    }));
    return row(d.name, sub, buttons);
  });
}

// Meetings and recordings
async function join(url) {
  await call('joinMeeting', { url });
  return 'Opening the meeting…';
}

async function loadLocal() {
  const items = (await call('recordings')) || [];
  const out = $('recMsg');
  list($('local'), items, 'No recordings on this PC.', r => row(r.title || r.name,
    el('small', [r.kind, size(r.size), r.saved_at && new Date(r.saved_at).toLocaleString()].filter(Boolean).join(' · ')), [
      button('Open', out, () => call('openRecording', { name: r.name })),
      button('Show in folder', out, () => call('revealRecording', { name: r.name })),
      button('Delete', out, async () => {
        if (!confirm('Delete "' + (r.title || r.name) + '"?')) return;
        await call('deleteRecording', { name: r.name });
        await loadLocal();
        return 'Deleted.';
      }),
    ]));
}

async function loadServer() {
  const items = (await api('GET', '/recordings')).recordings || [];
  const out = $('recMsg');
  list($('server'), items, 'No recordings on the server.', r => row(r.title || r.filename,
    el('small', size(r.size)), [
      button('Save', out, async () => {
        const s = await call('saveRecording', { workspaceId: r.workspace_id, id: r.id, name: r.filename, title: r.title });
        return 'Saved "' + ((s && (s.title || s.name)) || r.filename) + '".';
      }),
    ]));
}

// Updates
function showUpdate(s) {
  let text = 'RenbeLix ' + (s.current || '');
  if (s.available) {
    text = 'Update to ' + s.latest + ' available' + (s.ready ? ', ready to install.' : s.downloading ? ', downloading…' : '.');
  } else if (s.checkedAt) {
    text += ' is up to date (checked ' + new Date(s.checkedAt).toLocaleString() + ').';
  }
  $('updText').textContent = text;
  $('notes').textContent = s.available ? s.notes || '' : '';
  $('install').hidden = !s.available;
  if (s.error) say($('updMsg'), 'Update check failed: ' + s.error, true);
  else if ($('updMsg').classList.contains('err')) say($('updMsg'), '');
}

// Settings
const flags = ['closeToTray', 'autoUpdate', 'autoSaveRecordings', 'remoteMaximized'];

function fillSettings(launchAtSignIn) {
  $('theme').value = settings.theme || 'dark';
  $('layout').value = settings.layout === 'slim' ? 'slim' : 'full';
  for (const k of flags) $(k).checked = settings[k] == null ? k !== 'closeToTray' : !!settings[k];
  $('launchAtSignIn').checked = !!launchAtSignIn;
}

// Controls
act($('login'), $('loginMsg'), async () => {
  const email = $('email').value.trim();
  const r = await call('login', { email, password: $('password').value, remember: $('remember').checked });
  if (r.error) throw r.error;
  $('password').value = '';
  showDash(email);
});
act($('logout'), $('msg'), async () => {
  await call('logout');
  showSignIn();
});
act($('help'), $('msg'), () => call('openUrl', { url: 'https://app.lorvoria.com/help' }));
act($('account'), $('msg'), () => call('openSite', { url: '/account' }));
act($('join'), $('meetMsg'), () => join($('meetUrl').value.trim()));
act($('openFolder'), $('recMsg'), () => call('openRecordingsFolder'));
act($('cleanup'), $('recMsg'), async () => {
  const days = parseInt($('days').value, 10);
  if (!(days > 0)) throw 'Enter a number of days.';
  if (!confirm('Remove recordings older than ' + days + ' days?')) return;
  const r = await call('cleanupRecordings', { days });
  await loadLocal();
  return 'Removed ' + r.removed + ' recording(s).';
});
act($('sync'), $('recMsg'), async () => {
  const r = await call('syncRecordings');
  await loadLocal();
  return 'Copied ' + r.copied + ' recording(s).';
});
act($('save'), $('setMsg'), async () => {
  const next = Object.assign({}, settings, { theme: $('theme').value, layout: $('layout').value });
  for (const k of flags) next[k] = $(k).checked;
  await call('saveSettings', { settings: next, launchAtSignIn: $('launchAtSignIn').checked });
  settings = next;
  applyTheme();
  return 'Saved.';
});
act($('check'), $('updMsg'), async () => showUpdate(await call('checkUpdate')));
act($('install'), $('updMsg'), async () => {
  await call('installUpdate');
  return 'Installing the update…';
});

async function start() {
  try {
    const r = await call('init');
    settings = Object.assign({}, r.settings);
    systemDark = r.systemDark !== false;
    applyTheme();
    fillSettings(r.launchAtSignIn);
    if (r.signedIn) showDash(r.email);
    else showSignIn();
  } catch (e) {
    showSignIn();
    say($('loginMsg'), String(e), true);
  }
  run($('recMsg'), async () => {
    const info = await call('meetInfo');
    $('folder').textContent = 'Recordings are saved in ' + info.folder;
  });
}

start();
