// Fills the game's login form with the saved login and, with autoConnect, submits it once per visit of
// the login screen. Installs once per window; configure() with a newer revision replaces the options.
(() => {
  if (window.__ylGameLogin) return;
  let options = { enabled: false }, revision = -Infinity, replace = false, submitted = '';
  const fill = (input, value) => {
    if (input.value === value) return;
    input.value = value;
    input.dispatchEvent(new Event('input', { bubbles: true }));
  };
  function tick() {
    const box = document.getElementById('login'), form = document.getElementById('login-form'),
      user = document.getElementById('login-user'), pass = document.getElementById('login-pass'),
      app = document.getElementById('app');
    if (!options.enabled || !box || box.hidden || !form || !user || !pass) return;
    if (options.username && (replace || !user.value)) fill(user, options.username);
    if (options.password && (replace || !pass.value)) fill(pass, options.password);
    replace = false;
    // No submit while the client authenticates or shows a login error; a new revision or a new
    // visit of the login screen allows one more.
    const visit = box.dataset.visit + ':' + revision;
    if (!options.autoConnect || !user.value || !pass.value || submitted === visit ||
      app?.dataset.screen !== 'login' || app.dataset.error) return;
    submitted = visit;
    if (form.requestSubmit) form.requestSubmit(); else document.getElementById('login-submit')?.click();
  }
  window.__ylGameLogin = {
    configure(o) {
      const next = Number(o?.revision) || 0;
      if (next < revision) return false;
      revision = next;
      options = { enabled: !!o.enabled, autoConnect: !!o.autoConnect,
        username: String(o.username || ''), password: String(o.password || '') };
      replace = !!o.replaceInputs;
      tick();
      return true;
    },
  };
  setInterval(tick, 500);
  new MutationObserver(tick).observe(document.documentElement,
    { subtree: true, attributes: true, attributeFilter: ['data-screen', 'hidden'] });
})();
