// Supply at the open shop: tops the chosen potions up to their targets (by item id, or by the dialog's names when
// no id is set), all or nothing: a price over the maximum, a cost over the per-visit limit or the gold, or too few
// bag slots buys nothing. Batches hold at most 9999 and each must show in the bag before the next.
function installSupplyPage(options) {
  window.__ylAutoSell.supply = buySupplies;
}

async function buySupplies(S) {
  const p = S.options.supply, st = window.game?.state;
  if (!p || !(p.equip || p.magic) || !st?.atNpc) return;
  const stop = text => { S.status = 'Tự mua: ' + text; };
  if (p.confirm) return stop('cần lưu lại Tiếp tế NPC (đang bắt xác nhận)');
  const have = id => window.game.state.items.filter(i => i.kind === 'potion' && i.itemId === id).reduce((n, i) => n + i.count, 0);
  const plan = [];
  for (const [on, id, name, target, max] of [[p.equip, p.equipItemId, 'Kim Sang Dược(Tiểu)', p.equipTarget, p.equipMaxPrice],
                                             [p.magic, p.magicItemId, 'Nhân sâm hình người', p.magicTarget, p.magicMaxPrice]]) {
    if (!on) continue;
    const ware = st.shop.find(w => id > 0 ? w.itemId === id : w.name === name);
    if (!ware) return stop('cửa hàng không bán ' + (id > 0 ? 'ID ' + id : name));
    if (ware.price > max) return stop(`giá ${ware.name} ${ware.price} vượt mức ${max}`);
    const count = target - have(ware.itemId);
    if (count > 0) plan.push({ ware, count, stacked: have(ware.itemId) > 0 });
  }
  if (!plan.length) return;
  const cost = plan.reduce((n, x) => n + x.ware.price * x.count, 0);
  if (cost > p.limit) return stop(`cần ${cost} vàng, vượt giới hạn ${p.limit}`);
  if (cost > st.gold) return stop(`thiếu vàng (cần ${cost}, có ${st.gold})`);
  if (plan.filter(x => !x.stacked).length > st.capacity - st.items.length) return stop('túi không đủ ô');
  if (!(await window.__v073SupplyBridge.authorizeSupply()).ok) return stop('chưa được phép mua');
  for (const x of plan) {
    for (let left = x.count; left > 0;) {
      const n = Math.min(left, 9999), before = have(x.ware.itemId);
      const r = await window.game.shop.buy(x.ware.itemId, n);
      if (!r.ok || have(x.ware.itemId) !== before + n) return stop(r.message || 'túi chưa xác nhận lô mua');
      left -= n;
      S.supplyBought += n;
    }
  }
  stop('đã mua đủ ' + plan.map(x => x.ware.name).join(', '));
}
