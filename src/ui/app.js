// Stand-in for SolriVo's own renderer (its single-page app can't be had). It shows the state the
// host posts and sends each renderer request through window.solrivoHost, with payloads that the
// host's BridgePolicy accepts; confirmations are in-page because native script dialogs are off.
'use strict';
const VERSION = '1.061';
const THEMES = ['system', 'light', 'dark'];
const SETTINGS = [['connectAutomatically', 'Connect automatically'], ['tray', 'Keep running in the tray'], ['notifications', 'Notifications'],
  ['showChatGPTAccount', 'Show ChatGPT account'], ['skipQuitWarning', 'Skip the quit warning'], ['startWithWindows', 'Start with Windows'], ['earlyChannel', 'Early updates']];
const host = window.solrivoHost;
const pending = new Map();
let state = null, update = null, operation = null, failure = null, reviewToken = null, dialog = null, nextId = 1;

function request(op, payload = {}) {
  const requestId = 'ui-' + nextId++;
  return new Promise((resolve, reject) => {
    pending.set(requestId, { resolve, reject });
    host.postMessage({ version: 1, requestId, operation: op, payload });
  });
}

function act(op, payload, done) {
  failure = null;
  request(op, payload).then(result => { if (done) done(result); render(); }, error => { failure = error.message; render(); });
}

function confirmThen(text, op, payload = {}) {
  dialog = { text, buttons: [['Cancel', () => {}], ['Continue', () => act(op, { ...payload, confirmed: true })]] };
  render();
}

host.onMessage = message => {
  if (message.requestId) {
    const waiting = pending.get(message.requestId);
    if (!waiting) return;
    pending.delete(message.requestId);
    if (message.error) waiting.reject(new Error(message.error.message)); else waiting.resolve(message.result);
    return;
  }
  if (message.type === 'state') state = message.state;
  else if (message.type === 'ready') act('update.status', {}, result => { update = result; });
  else if (message.type === 'operation') operation = message.operation.status === 'running' ? message.operation : null;
  else if (message.type === 'update') update = message.update;
  else if (message.type === 'navigate' && message.target === 'settings') { render(); document.querySelector('.settings-card')?.scrollIntoView(); return; }
  render();
};

function h(tag, attributes = {}, ...children) {
  const element = document.createElement(tag);
  for (const [name, value] of Object.entries(attributes)) {
    if (name === 'onclick' || name === 'onchange') element.addEventListener(name.slice(2), value);
    else if (name === 'checked' || name === 'disabled') element[name] = value;
    else element.setAttribute(name, value);
  }
  for (const child of children.flat()) if (child !== null && child !== undefined && child !== false) element.append(child);
  return element;
}

const button = (label, onclick, disabled = false) => h('button', { type: 'button', onclick, disabled: disabled || !!state?.helperStopped }, label);
const line = (label, value) => h('p', {}, label + ': ', h('strong', {}, String(value ?? '—')));
const card = (name, title, ...children) => h('section', { class: name }, h('h2', {}, title), ...children);

function accountCard(s) {
  const account = s.account || {}, budget = s.budget || {};
  return card('account-budget-card', 'Account',
    line('Account', account.signedIn ? account.fullName || account.email : 'Not signed in'),
    account.email && line('Email', account.email),
    line('Session', account.sessionStatus),
    s.plan && line('Plan', s.plan.name + (s.plan.paymentNeeded ? ' (payment needed)' : '')),
    s.wallet && line('Wallet', s.wallet.source + (s.wallet.balance ? ' · ' + s.wallet.balance : '') + (s.wallet.pauseReason ? ' · ' + s.wallet.pauseReason : '')),
    line('Budget', budget.status + (budget.effectiveRemainingUsd != null ? ' · $' + budget.effectiveRemainingUsd + ' left' : '')),
    account.signedIn ? button('Sign out', () => confirmThen('Sign out of SolriVo and restore the previous Codex configuration?', 'auth.logout'))
      : operation?.type === 'auth.begin' ? button('Cancel sign-in', () => act('auth.cancel')) : button('Sign in', () => act('auth.begin')),
    button('Refresh budget', () => act('budget.refresh')),
    button('Plans', () => act('platform.open', { page: 'plans' })),
    button('Add funds', () => act('platform.open', { page: 'add-funds' })));
}

function connectionCard(s) {
  const on = s.connection?.state === 'on' || s.configuration?.state === 'applied';
  const checking = operation?.type === 'solrivo.check';
  return card('connection-card', 'SolriVo',
    line('Connection', s.connection?.state),
    line('Configuration', s.configuration?.state),
    line('Verified inference', s.verifiedInference),
    s.probe && line('Last check', s.probe.status + (s.probe.testedModel ? ' · ' + s.probe.testedModel : '')),
    s.health && h('p', {}, s.health.message),
    h('div', { class: 'solrivo-actions' },
      on ? button('Pause', () => confirmThen('Stop SolriVo and restore the previous Codex configuration?', 'solrivo.stop')) : button('Start', () => act('solrivo.start')),
      checking ? button('Cancel check', () => act('solrivo.check.cancel')) : button('Check', () => act('solrivo.check')),
      button('Review fix', () => act('solrivo.fix.preview', {}, result => { reviewToken = result.reviewToken; })),
      reviewToken && button('Apply fix', () => confirmThen('Apply the reviewed repair?', 'solrivo.fix', { reviewToken })),
      button('Health check', () => act('health.check')),
      button('Restart helper', () => act('helper.restart'))));
}

function clientsCard(s) {
  const codex = { clientId: 'codex' };
  return card('clients-card', 'Clients',
    (s.clients || []).map(client => line(client.name || client.id, [client.configured ? 'configured' : 'not configured', client.defaultsState, client.defaultsRestartRequired ? 'restart needed' : ''].filter(Boolean).join(' · '))),
    button('Refresh clients', () => act('clients.refresh')),
    button('Inspect Codex defaults', () => act('client.defaults.inspect', codex)),
    button('Restore Codex defaults', () => confirmThen('Restore the default Codex settings?', 'client.defaults.restore', codex)),
    button('Restart Codex with defaults', () => confirmThen('Restart Codex with its default settings? Open tasks may be interrupted.', 'client.defaults.restart', codex)),
    button('Save Codex defaults', () => confirmThen('Save the current Codex settings as its defaults?', 'client.defaults.save', codex)),
    button('Open ChatGPT', () => act('chatgpt.open')),
    button('Restart ChatGPT', () => confirmThen('Restart ChatGPT now? Any active tasks may be interrupted.', 'chatgpt.restart')));
}

function modelsCard(s) {
  const models = s.catalog?.models || [];
  const hiddenWith = (slug, hide) => models.filter(model => model.slug === slug ? hide : !model.visible).map(model => model.slug);
  return card('models-card', 'Models (' + (s.catalog?.state ?? '—') + ')',
    models.map(model => h('p', {}, model.displayName || model.slug, ' ',
      button(model.visible ? 'Hide' : 'Show', () => act('catalog.preferences.save', { hiddenModels: hiddenWith(model.slug, model.visible) })))),
    s.catalog?.truncated && h('p', { class: 'muted' }, 'Only part of the catalog is shown.'),
    button('Refresh catalog', () => act('catalog.refresh')));
}

function notificationsCard(s) {
  const items = s.notifications?.items || [];
  return card('notifications-card', 'Notifications (' + (s.notifications?.unread ?? 0) + ' unread)',
    items.map(item => h('p', {}, h('strong', {}, item.title), ' ', item.body, ' ',
      !item.read && button('Mark read', () => act('notifications.read', { id: item.id })),
      button('Open', () => act('platform.open', { page: 'notifications', id: item.id })))),
    button('Mark all read', () => act('notifications.read_all')),
    button('All notifications', () => act('platform.open', { page: 'notifications' })));
}

function settingsCard(s) {
  const settings = s.settings || {};
  return card('settings-card', 'Settings',
    SETTINGS.map(([name, label]) => h('p', {}, h('label', {},
      h('input', { type: 'checkbox', checked: !!settings[name], disabled: !!s.helperStopped, onchange: event => act('settings.save', { [name]: event.target.checked }) }), ' ' + label))),
    h('p', {}, 'Theme ', h('select', { onchange: event => act('settings.save', { theme: event.target.value }) },
      THEMES.map(theme => { const option = h('option', { value: theme }, theme); option.selected = settings.theme === theme; return option; }))),
    button('Export diagnostics', () => act('diagnostics.export')),
    button('Install for this user', () => act('app.install')),
    button('Quit SolriVo', () => confirmThen('Quit SolriVo? The previous Codex configuration will be restored.', 'app.quit')));
}

function updatesCard() {
  const status = update?.status ?? 'idle';
  return card('updates-card', 'Updates',
    line('Status', status + (status === 'downloading' ? ' · ' + update.progress + '%' : '')),
    update?.availableVersion && line('Available', update.availableVersion + ' (' + (update.availableChannel ?? update.channel) + ')'),
    update?.message && h('p', {}, update.message),
    button('Check for updates', () => act('update.check', {}, result => { update = result; })),
    status === 'available' && button('Download', () => act('update.download', {}, result => { update = result; })),
    update?.installAvailable && button('Install update', () => act('update.install', {}, result => { update = result; })),
    button('Refresh status', () => act('update.status', {}, result => { update = result; })),
    button('Reload state', () => act('snapshot', {}, result => { state = result; })));
}

function render() {
  const s = state || {};
  const root = document.getElementById('root');
  root.replaceChildren(h('main', { class: 'home-screen' },
    s.helperStopped && h('div', { class: 'banner' }, 'The SolriVo helper stopped. Restart it from the window to continue.'),
    s.publicError && h('div', { class: 'banner' }, s.publicError.message),
    failure && h('div', { class: 'banner' }, failure),
    h('div', { class: 'home-cards' }, accountCard(s), connectionCard(s), clientsCard(s), modelsCard(s), notificationsCard(s), settingsCard(s), updatesCard()),
    h('button', { type: 'button', class: 'footer-version', onclick: () => { dialog = { about: true }; render(); } }, 'v' + VERSION)));
  if (!dialog) return;
  const close = () => { dialog = null; render(); };
  root.append(dialog.about
    ? h('div', { role: 'dialog', 'aria-label': 'About SolriVo' }, h('h2', {}, 'SolriVo Desktop'), h('p', {}, 'v' + VERSION), h('button', { type: 'button', onclick: close }, 'Done'))
    : h('div', { role: 'dialog', 'aria-label': 'Confirm' }, h('p', {}, dialog.text),
      dialog.buttons.map(([label, run]) => h('button', { type: 'button', onclick: () => { close(); run(); } }, label))));
}

render();
