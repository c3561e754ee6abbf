// Stand-in for the game's web page and client module at https://play.melririx.com (see Game.cs for the API).
public static partial class Game
{
    const string IndexHtml = """
<!doctype html>
<html lang="vi"><head><meta charset="utf-8"><title>MelriRix</title>
<style>body{font-family:sans-serif;background:#111;color:#ddd}[hidden]{display:none!important}button{margin:2px}</style>
</head><body><div id="app" data-screen="boot" data-error="">
<p id="boot">Đang tải game…</p>
<section id="login" hidden data-visit="0"><h1>MelriRix</h1>
<form id="login-form"><input id="login-user" name="username" autocomplete="username" placeholder="Tài khoản">
<input id="login-pass" name="password" type="password" autocomplete="current-password" placeholder="Mật khẩu">
<button id="login-submit" type="submit">Đăng nhập</button></form><p id="login-error"></p></section>
<section id="servers" hidden><h2>Máy chủ <span id="server-name"></span> · chọn kênh</h2>
<p id="exit-notice" hidden>Nhân vật đã được đưa về màn chọn kênh.</p>
<div id="channel-quick" hidden>Kênh lần trước: <button id="channel-quick-enter"></button>
<button id="channel-list-open">Danh sách kênh</button></div>
<div id="channel-list" hidden data-loading="false"></div></section>
<section id="characters" hidden><h2>Chọn nhân vật</h2><div id="slots"></div>
<button id="back-to-channels">Quay lại</button></section>
<section id="entering" hidden>Đang vào thế giới…</section>
<section id="world" hidden data-loading="false">
<p>Bản đồ: <b id="map-name"></b> · Ping <span id="ping"></span> ms · <span id="character-name"></span></p>
<p id="message"></p>
<div id="party"><span id="party-info"></span><ul id="party-members"></ul>
<div id="party-incoming" hidden data-leader="">Lời mời vào nhóm từ <b id="party-incoming-leader"></b>
<button id="party-accept">Đồng ý</button><button id="party-decline">Từ chối</button></div>
<input id="party-invite-name" placeholder="Tên nhân vật"><button id="party-invite">Mời</button>
<button id="party-leave">Rời nhóm</button></div>
<div id="inventory">Vàng: <b id="gold"></b> · Túi <span id="bag-used"></span>/<span id="bag-capacity"></span>
<ul id="items"></ul></div>
<div id="npc"><button id="npc-go">Đến Thương nhân</button><button id="npc-leave">Rời NPC</button>
<span id="npc-status" data-state="field"></span><ul id="shop" hidden></ul></div>
<div id="gift">Giftcode: <input id="gift-code" maxlength="128"><button id="gift-submit">Nhận quà</button>
<p id="gift-result" data-status="" data-seq="0"></p></div></section>
<section id="reconnecting" hidden>Mất kết nối · đang nối lại…</section>
<section id="disconnected" hidden><p id="disconnect-reason" data-reason=""></p>
<button id="reconnect">Kết nối lại</button><button id="to-login">Về đăng nhập</button></section>
</div>
<script type="module" src="/assets/client.js" onerror="document.getElementById('boot').textContent='Lỗi tải tài nguyên game · đang thử tải lại';var n=+(new URLSearchParams(location.search).get('module-recovery')||0);if(n<3)setTimeout(function(){location.replace('/?module-recovery='+(n+1))},5000)"></script>
</body></html>
""";

    const string ClientJs = """
// MelriRix client: screens, state polling, party, bag, NPC shop and gift-code box.
const $ = id => document.getElementById(id);
const app = $('app');
let token = '', st = null, screen = 'boot', error = '', reason = '', fails = 0, ping = 0, frameMs = 0,
  listOpen = true, channelsLoading = false, partyPaused = false, giftBusy = false, giftSeq = 0, polling = false,
  bootFailed = false;
const sections = { boot: 'boot', login: 'login', authenticating: 'login', 'server-select': 'servers',
  connecting: 'servers', 'character-select': 'characters', 'entering-world': 'entering', world: 'world',
  reconnecting: 'reconnecting', disconnected: 'disconnected' };
const stageScreen = { 'server-select': 'server-select', exit: 'server-select', 'character-select': 'character-select',
  entering: 'entering-world', world: 'world' };
const reasons = { dropped: 'drop', replaced: 'replaced', terminated: 'terminated' };
const texts = { drop: 'Mất kết nối với máy chủ.', network: 'Không liên lạc được máy chủ.',
  replaced: 'Tài khoản đã đăng nhập ở nơi khác.', terminated: 'Máy chủ đã kết thúc phiên.' };

async function call(path, body) {
  const r = await fetch('/api/' + path, body === undefined ? { headers: { 'X-Session': token } } :
    { method: 'POST', headers: { 'X-Session': token, 'Content-Type': 'application/json' }, body: JSON.stringify(body) });
  const data = await r.json();
  if (data.state && token) apply(data.state);
  return data;
}

function apply(state) {
  st = state;
  if (st.party) partyPaused = false;
  reason = reasons[st.stage] || '';
  const next = stageScreen[st.stage] || 'disconnected';
  if (next !== screen) show(next);
  else render();
}

function show(next) {
  if (next === 'login' && screen !== 'login' && screen !== 'authenticating') $('login').dataset.visit = +$('login').dataset.visit + 1;
  if (next === 'server-select' && screen !== 'server-select' && screen !== 'connecting') {
    listOpen = !st?.lastChannel;
    if (listOpen) loadChannels();
  }
  if (next === 'character-select') $('slots').replaceChildren(...st.characters.map((name, slot) =>
    el('button', name, 'slot', { slot, name }, () => call('character', { slot }).catch(() => {}))));
  screen = next;
  app.dataset.screen = next;
  for (const id of new Set(Object.values(sections))) $(id).hidden = sections[next] !== id;
  render();
}

function el(tag, text, cls, data, onclick) {
  const e = document.createElement(tag);
  e.textContent = text; e.className = cls; Object.assign(e.dataset, data);
  if (onclick) e.onclick = onclick;
  return e;
}

function render() {
  app.dataset.error = error;
  $('disconnect-reason').dataset.reason = reason;
  $('disconnect-reason').textContent = texts[reason] || '';
  $('reconnect').hidden = !(reason === 'drop' || reason === 'network');
  if (!st || !st.account) return;
  $('server-name').textContent = st.server;
  $('exit-notice').hidden = st.stage !== 'exit';
  $('channel-quick').hidden = listOpen || !st.lastChannel;
  $('channel-quick-enter').textContent = 'Kênh ' + st.lastChannel;
  $('channel-list').hidden = !listOpen;
  $('channel-list').dataset.loading = channelsLoading;
  if (screen !== 'world') return;
  $('world').dataset.loading = st.loading;
  $('map-name').textContent = st.loading ? 'Đang chuyển bản đồ…' : st.map;
  $('map-name').dataset.mapId = st.mapId;
  $('ping').textContent = ping;
  $('character-name').textContent = st.character + ' · Kênh ' + st.channel;
  $('gold').textContent = st.gold;
  $('bag-used').textContent = st.items.length;
  $('bag-capacity').textContent = st.capacity;
  $('items').replaceChildren(...st.items.map(i => el('li', i.name + ' ×' + i.count + (i.locked ? ' (khóa)' : ''), 'item',
    { uid: i.uid, itemId: i.itemId, kind: i.kind, count: i.count, price: i.price, protected: i.protected, locked: i.locked })));
  const npc = st.atNpc ? 'npc' : st.traveling ? 'traveling' : 'field';
  $('npc-status').dataset.state = npc;
  $('npc-status').textContent = { npc: 'Đang ở cạnh ' + st.npc, traveling: 'Đang đi tới ' + st.npc, field: '' }[npc];
  $('shop').hidden = !st.atNpc;
  $('shop').replaceChildren(...st.shop.map(w => el('li', w.name + ' · ' + w.price + ' vàng', 'shop-item',
    { itemId: w.itemId, price: w.price })));
  $('party-info').textContent = st.party ? 'Nhóm · trưởng ' + st.party.leader : partyPaused ? 'Đã rời nhóm' : 'Chưa có nhóm';
  $('party-members').replaceChildren(...(st.party?.members || []).map(n => el('li', n, 'party-member', { name: n })));
  $('party-incoming').hidden = !st.invite;
  $('party-incoming').dataset.leader = st.invite;
  $('party-incoming-leader').textContent = st.invite;
}

async function loadChannels() {
  channelsLoading = true;
  $('channel-list').replaceChildren();
  render();
  try {
    const list = await (await fetch('/api/channels')).json();
    $('channel-list').replaceChildren(...list.map(c => el('button', c.name + ' · ' + c.load + ' người', 'channel',
      { channel: c.id }, () => pickChannel(c.id))));
  } catch { }
  channelsLoading = false;
  render();
}

function pickChannel(channel) {
  if (screen !== 'server-select') return;
  show('connecting');
  call('channel', { channel }).then(d => { if (!d.ok && screen === 'connecting') show('server-select'); })
    .catch(() => show('server-select'));
}

function act(promise) {
  return promise.then(d => { $('message').textContent = d.message || ''; return d; },
    () => ({ ok: false, message: 'Mất kết nối khi gửi lệnh.' }));
}

window.game = {
  view: () => ({ screen, error, reason, exit: st?.stage === 'exit', account: st?.account || '',
    character: st?.character || '', slot: st?.slot ?? -1, server: st?.server || '', channel: st?.channel || 0,
    world: st?.world || 0, map: st?.map || '', loading: !!st?.loading, ping, frameMs, listOpen, channelsLoading,
    quickChannel: listOpen ? 0 : st?.lastChannel || 0, party: st?.party || null, invite: st?.invite || '',
    partyPaused, bootFailed }),
  get state() { return st; },
  party: {
    invite: (name, world) => act(call('party/invite', { name, world: world || 0 })),
    accept: leader => act(call('party/accept', { leader })),
    decline: () => act(call('party/decline', {})),
    leave: () => act(call('party/leave', {})),
  },
  npc: { go: () => act(call('npc/go', {})), leave: () => act(call('npc/leave', {})) },
  shop: {
    buy: (itemId, count) => act(call('shop/buy', { itemId, count })),
    sell: uids => act(call('shop/sell', { uids })),
  },
};

try {
  $('login-form').addEventListener('submit', async e => {
    e.preventDefault();
    if (screen !== 'login') return;
    error = '';
    $('login-error').textContent = '';
    show('authenticating');
    try {
      const r = await fetch('/api/login', { method: 'POST', headers: { 'Content-Type': 'application/json' },
        body: JSON.stringify({ username: $('login-user').value.trim(), password: $('login-pass').value }) });
      const d = await r.json();
      if (d.ok) { token = d.token; fails = 0; apply(d.state); return; }
      error = d.error || 'credentials';
      $('login-error').textContent = d.message || 'Đăng nhập thất bại.';
    } catch {
      error = 'network';
      $('login-error').textContent = 'Không kết nối được máy chủ.';
    }
    show('login');
  });
  for (const id of ['login-user', 'login-pass']) $(id).addEventListener('input', () => {
    if (!error) return;
    error = '';
    $('login-error').textContent = '';
    render();
  });
  $('channel-quick-enter').onclick = () => pickChannel(st.lastChannel);
  $('channel-list-open').onclick = () => { if (!listOpen) { listOpen = true; loadChannels(); } };
  $('back-to-channels').onclick = () => call('back', {}).catch(() => {});
  $('party-invite').onclick = () => { const n = $('party-invite-name').value.trim(); if (n) game.party.invite(n, 0); };
  $('party-accept').onclick = () => { if (st?.invite) game.party.accept(st.invite); };
  $('party-decline').onclick = () => game.party.decline();
  $('party-leave').onclick = () => { partyPaused = true; game.party.leave(); };
  $('npc-go').onclick = () => game.npc.go();
  $('npc-leave').onclick = () => game.npc.leave();
  $('gift-submit').onclick = async () => {
    const code = $('gift-code').value.trim(), out = $('gift-result');
    if (giftBusy || screen !== 'world' || !code) return;
    giftBusy = true;
    $('gift-submit').disabled = true;
    out.dataset.status = 'pending';
    out.textContent = 'Đang gửi mã…';
    let d;
    try { d = await call('gift', { code }); } catch { d = { ok: false, message: 'Mất kết nối khi gửi mã.' }; }
    giftBusy = false;
    $('gift-submit').disabled = false;
    out.dataset.status = d.ok ? 'ok' : 'error';
    out.textContent = d.message || '';
    out.dataset.seq = ++giftSeq;
  };
  $('reconnect').onclick = () => {
    show('reconnecting');
    call('resume', {}).catch(() => { reason = 'network'; show('disconnected'); });
  };
  $('to-login').onclick = () => { token = ''; st = null; reason = ''; show('login'); };
  setInterval(async () => {
    if (!token || polling || !['server-select', 'character-select', 'entering-world', 'world', 'reconnecting'].includes(screen)) return;
    polling = true;
    const t0 = performance.now();
    try {
      await call('state');
      ping = Math.round(performance.now() - t0);
      fails = 0;
    } catch {
      if (++fails >= 4) { reason = 'network'; show('disconnected'); }
      else if (screen !== 'reconnecting') show('reconnecting');
    } finally { polling = false; }
  }, 1000);
  let last = 0;
  const frame = t => { if (last) frameMs = frameMs ? frameMs * 0.9 + (t - last) * 0.1 : t - last; last = t; requestAnimationFrame(frame); };
  requestAnimationFrame(frame);
  show('login');
} catch (e) {
  bootFailed = true;
  $('boot').textContent = 'Khởi động game thất bại: ' + e.message;
}
""";
}
