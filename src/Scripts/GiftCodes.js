// Redeems one giftcode at a time through the game's gift-code box. begin() types and submits the
// code; result() reads the box's answer: success, rejected, unavailable, busy, unknown or pending.
(() => {
  if (window.__ylGiftCodes) return;
  const jobs = new Map();
  let active = null;
  const reply = job => ({ status: job.status, message: job.message, sent: job.sent });
  const finish = (job, status, message) => {
    job.status = status;
    job.message = message;
    if (active === job) active = null;
    return reply(job);
  };
  function check(job) {
    if (job.status !== 'pending') return;
    const out = document.getElementById('gift-result');
    // Each answer raises data-seq, so an older answer left in the box is not read as this one.
    if (out && Number(out.dataset.seq) > job.seq && out.dataset.status !== 'pending')
      finish(job, out.dataset.status === 'ok' ? 'success' : 'rejected', out.textContent.trim());
    else if (Date.now() - job.at > 15000)
      finish(job, 'unknown', 'Game chưa trả lời giftcode; kiểm tra trong game trước khi thử lại.');
  }
  window.__ylGiftCodes = {
    begin(id, code) {
      id = String(id);
      code = String(code || '').trim();
      if (jobs.has(id)) return this.result(id);
      const job = { status: 'pending', message: '', sent: false, at: Date.now(), seq: 0 };
      if (jobs.size >= 50) jobs.delete(jobs.keys().next().value);
      jobs.set(id, job);
      if (active) check(active);
      if (active) return finish(job, 'busy', 'Đang nhập một giftcode khác.');
      const view = window.game?.view?.(), input = document.getElementById('gift-code'),
        button = document.getElementById('gift-submit'), out = document.getElementById('gift-result');
      if (view?.screen !== 'world' || !input || !button || !out)
        return finish(job, 'unavailable', 'Chưa vào thế giới game · chưa thấy ô nhập giftcode.');
      if (button.disabled || out.dataset.status === 'pending')
        return finish(job, 'busy', 'Ô giftcode của game đang xử lý mã khác.');
      if (!code) return finish(job, 'rejected', 'Giftcode trống.');
      job.seq = Number(out.dataset.seq) || 0;
      input.value = code;
      input.dispatchEvent(new Event('input', { bubbles: true }));
      button.click();
      job.sent = true;
      active = job;
      if (out.dataset.status !== 'pending') return finish(job, 'unknown', 'Game không nhận lệnh gửi giftcode.');
      return reply(job);
    },
    result(id) {
      const job = jobs.get(String(id));
      if (!job) return null;
      check(job);
      return reply(job);
    },
  };
})();
