// NPC trip: with a lease from the program, walks to the shop NPC, sells and buys supplies there, then leaves.
// The program's cancel event (v073-npc-trip-cancel) makes the lease invalid and ends the trip at the next step.
function installNpcTrip(options) {
  const S = window.__ylAutoSell;
  S.requestTrip = () => {
    const st = window.game?.state;
    if (!st || st.stage !== 'world') return 'chưa vào thế giới game';
    if (S.trip || S.busy) return 'đang bận';
    S.trip = S.busy = true;
    runTrip(S).finally(() => { S.trip = S.busy = false; });
    return 'started';
  };
}

async function runTrip(S) {
  const bridge = window.__v073NpcBridge, game = window.game, wait = ms => new Promise(r => setTimeout(r, ms));
  S.status = 'đang xin quyền đi NPC';
  const grant = await bridge.acquireTrip();
  if (!grant.ok) { S.status = grant.busy ? 'NPC: acc đang bận' : 'NPC: ' + (grant.error || 'không được phép'); return; }
  const lease = grant.leaseId, valid = () => bridge.validTrip(lease);
  try {
    S.status = 'đang đi tới NPC';
    for (const until = Date.now() + 20000; !game.state?.atNpc;) {
      if (!valid()) throw Error('cancel');
      if (Date.now() > until) throw Error('không tới được NPC');
      if (!game.state?.traveling) await game.npc.go();
      await wait(300);
    }
    S.visit = true;
    if (!valid()) throw Error('cancel');
    await S.sell(S);
    if (!valid()) throw Error('cancel');
    await S.supply?.(S);
    await game.npc.leave();
    S.status = 'xong chuyến NPC · ' + S.status;
  } catch (e) {
    if (e.message === 'cancel') { await game.npc.leave(); S.status = 'đã hủy chuyến NPC'; }
    else S.status = 'NPC: ' + e.message;
  } finally { bridge.releaseTrip(lease); }
}
