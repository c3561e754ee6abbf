// Connection state of the game client for the program, and the setup helpers it drives. Injected on
// every document; installs once per window.
(() => {
  if (window.__ylConnection) return;
  let moduleFailed = false, moduleAsset = '', error = '', target = null, lastAct = 0;
  // Resource load errors do not bubble; the capture phase on window still sees them.
  window.addEventListener('error', event => {
    const node = event.target, src = node && (node.src || node.href);
    if (typeof src !== 'string' || !/\/assets\/[^?#]+\.(?:m?js|css)(?:[?#]|$)/.test(src)) return;
    moduleFailed = true;
    moduleAsset = new URL(src, location.href).pathname;
  }, true);
  const client = () => typeof window.game?.view === 'function' ? window.game : null;
  const press = selector => {
    const node = document.querySelector(selector);
    if (!node || node.disabled) return false;
    node.click();
    lastAct = Date.now();
    return true;
  };
  const resumable = v => v.screen === 'disconnected' && (v.reason === 'drop' || v.reason === 'network');
  // The game's world client: live from entering the world on, and kept through a world exit to the
  // channel menu. The login, channel and character screens, a drop and a reconnect have none, so
  // the program takes none of them for a stalled client.
  const live = v => v.screen === 'world' || v.screen === 'entering-world' || !!v.exit;

  function phase(v) {
    switch (v.screen) {
      case 'boot': return 'loading';
      case 'login': return v.error === 'credentials' ? 'credentials' : 'login';
      case 'server-select': return v.exit ? 'disconnected' : 'server-select';
      case 'world': return v.loading ? 'loading' : 'world';
      case 'reconnecting': return 'reconnecting-game';
      default: return v.screen;
    }
  }

  function snapshot() {
    const game = client();
    if (!game && !moduleFailed) return null;
    const v = game ? game.view() : { screen: 'boot' };
    const world = v.screen === 'world', party = v.party;
    return {
      Phase: phase(v),
      Signal: game ? 'game:' + v.screen : 'module-error',
      ModuleAsset: moduleAsset,
      Paused: v.screen === 'disconnected' ? { replaced: 'session-replaced', terminated: 'session-terminated' }[v.reason] || '' :
        v.exit ? 'world-exit:server-menu' : '',
      Error: v.error === 'credentials' ? 'credentials' : error,
      NativeTarget: v.screen === 'server-select' && v.quickChannel ? 'channel-' + v.quickChannel : '',
      Account: v.account || '',
      Character: v.character || '',
      ServerId: v.server || '',
      World: world,
      Loading: world && !!v.loading,
      ClientPresent: !!game && live(v),
      ModuleFailed: moduleFailed,
      BootFailed: !!v.bootFailed,
      NativeBusy: v.screen === 'reconnecting' || v.screen === 'server-select' && !!v.channelsLoading,
      PartyActive: !!party,
      PartyPaused: !!v.partyPaused,
      ChannelId: v.channel || 0,
      WorldId: world ? v.world || 0 : 0,
      Slot: Number.isInteger(v.slot) ? v.slot : -1,
      ServerPingMs: v.ping || 0,
      FrameMs: Math.round((v.frameMs || 0) * 10) / 10,
      PartyLeader: party ? party.leader : '',
      IncomingLeader: v.invite || '',
      PartyMembers: party ? party.members.map(Name => ({ Name })) : [],
    };
  }

  // Moves a pending reconnect one screen further: resume, channel list, channel, character.
  function step() {
    const game = client(), now = Date.now();
    if (!target || !game) return;
    if (now > target.until) { target = null; return; }
    if (now - lastAct < 1500) return;
    const v = game.view();
    if (v.screen === 'world') { target = null; return; }
    if (v.screen === 'disconnected') {
      if (resumable(v)) press('#reconnect'); else target = null;
    } else if (v.screen === 'server-select' && !v.channelsLoading) {
      press(v.listOpen ? `#channel-list .channel[data-channel="${target.channel}"]` : '#channel-list-open');
    } else if (v.screen === 'character-select') {
      const named = target.character &&
        [...document.querySelectorAll('#slots .slot')].find(b => b.dataset.name === target.character);
      const slot = named ? Number(named.dataset.slot) : target.character ? -1 : target.slot;
      if (slot >= 0 && slot < 6) press(`#slots .slot[data-slot="${slot}"]`);
      else { error = 'nickname'; target = null; }
    }
  }
  setInterval(step, 300);

  window.__ylConnection = {
    snapshot,
    restoreParty(options) {
      const game = client(), o = options || {};
      if (!game) return 'no-client';
      const v = game.view();
      if (v.screen !== 'world' || v.loading) return 'not-in-world';
      if (o.owner && o.owner !== v.account || o.character && o.character !== v.character) return 'wrong-character';
      if (o.action === 'accept') {
        if (v.party) return 'in-party';
        if (!o.leader || v.invite !== o.leader) return 'no-invite';
        game.party.accept(o.leader);
        return 'party-accept-sent';
      }
      if (o.action === 'invite') {
        if (!o.peer || o.peer === v.character) return 'no-peer';
        if (o.leader && o.leader !== v.character || v.party && v.party.leader !== v.character) return 'not-leader';
        if (v.party && v.party.members.includes(o.peer)) return 'already-member';
        game.party.invite(o.peer, Number(o.peerWorld) || 0);
        return 'party-invite-sent';
      }
      return 'unknown-action';
    },
    // Walks from a dropped session, the channel screen or the character screen into the world:
    // {channel: 1..6, slot: 0..5 or -1, character: name or ""}. The name wins over the slot; a name
    // that no slot carries sets Error "nickname" and stops.
    reconnect(options) {
      const o = options || {}, channel = Number(o.channel), game = client();
      if (!(channel >= 1 && channel <= 6)) return 'invalid-channel';
      if (!game) return 'no-client';
      const v = game.view();
      if (v.screen === 'world') return 'in-world';
      if (v.screen === 'disconnected' && !resumable(v)) return 'paused';
      const slot = Number(o.slot);
      target = { channel, slot: Number.isInteger(slot) ? slot : -1, character: String(o.character || ''),
        until: Date.now() + 30000 };
      error = '';
      lastAct = 0;
      step();
      return 'reconnect-sent';
    },
    reset() {
      target = null;
      error = '';
      moduleFailed = false;
      moduleAsset = '';
      return true;
    },
  };

  window.__ylSetup = {
    // With force and no client, reloads the page with a module-recovery query; on the channel screen
    // opens the full list of six channels.
    restore(force) {
      const game = client();
      if (!game) {
        if (!force) return 'no-client';
        const n = Number(new URLSearchParams(location.search).get('module-recovery')) || 0;
        location.replace(location.pathname + '?module-recovery=' + (n + 1));
        return 'module-recovery';
      }
      if (game.view().screen !== 'server-select') return 'none';
      press('#channel-list-open');
      return 'channel-list';
    },
    click(slot) {
      const n = Number(slot), game = client();
      if (!Number.isInteger(n) || n < 0 || n > 5) return 'invalid-slot';
      if (!game || game.view().screen !== 'character-select') return 'not-character-select';
      if (!press(`#slots .slot[data-slot="${n}"]`)) return 'no-slot';
      target = null;
      error = '';
      return 'character-slot';
    },
  };
})();
