// Auto-sale in the game page: at the NPC shop, when the bag has at most options.freeSlots free slots, sells the
// equipment that is neither locked nor (unless options.protectedEquipment) protected, once the program grants
// permission. Re-injection only replaces the options; counters and the check loop stay.
function installSalePage(options) {
  const S = window.__ylAutoSell ||= {
    options, sold: 0, kept: 0, lastSale: '', trip: false, busy: false, visit: false, supplyBought: 0,
    status: 'chờ vào game',
    snapshot() {
      return { enabled: !!this.options.equipment, sold: this.sold, kept: this.kept, lastSale: this.lastSale,
        npcTrip: this.trip, supplyBought: this.supplyBought, status: this.status };
    },
  };
  S.options = options;
  S.sell = sellEquipment;
  if (S.looping) return;
  S.looping = true;
  const loop = async () => {
    try { await saleTick(S); } catch (e) { S.status = 'lỗi: ' + e.message; }
    setTimeout(loop, S.options.ecoMode ? 10000 : 2000);
  };
  setTimeout(loop, 500);
}

function bagFull(st, o) { return st.capacity - st.items.length <= o.freeSlots; }
function sellable(st, o) { return st.items.filter(i => i.kind === 'equipment' && !i.locked && (o.protectedEquipment || !i.protected)); }

async function saleTick(S) {
  const st = window.game?.state, o = S.options;
  if (!st || st.stage !== 'world' || S.busy) return;
  if (!st.atNpc) { S.visit = false; if (S.status === 'chờ vào game') S.status = 'đang theo dõi túi'; }
  if (st.atNpc && !S.visit) {
    // One sale and one purchase per visit of the shop, whoever walked there.
    S.visit = true; S.busy = true;
    try { if (o.equipment && bagFull(st, o)) await sellEquipment(S); await S.supply?.(S); }
    finally { S.busy = false; }
  } else if (!st.atNpc && !st.traveling && o.equipment && o.autoFindNpc && bagFull(st, o) && sellable(st, o).length)
    S.requestTrip?.();
}

async function sellEquipment(S) {
  const st = window.game.state, o = S.options;
  if (!o.equipment) return;
  const items = sellable(st, o);
  S.kept = st.items.filter(i => i.kind === 'equipment').length - items.length;
  if (!items.length) return;
  let grant;
  try { grant = await window.__v073SaleBridge.authorizeSale(); } catch (e) { S.status = e.message; return; }
  if (!grant.ok) { S.status = 'chưa được phép bán' + (grant.error ? ': ' + grant.error : ''); return; }
  const r = await window.game.shop.sell(items.map(i => i.uid));
  const n = r.sold?.length || 0;
  S.sold += n;
  if (n) S.lastSale = new Date().toTimeString().slice(0, 5) + ' bán ' + n + ' món';
  S.status = r.message || (n ? 'đã bán' : 'không bán được');
}
