'use strict';
// Rozhraní aplikace: seznam serverů, ověření adresy, připojení, přihlášení, jazyk a instalace.
const token = document.querySelector('meta[name="app-token"]').content;
const $ = id => document.getElementById(id);

const texts = {
  cs: {
    disconnect: 'Odpojit', login: 'Přihlášení', user: 'Uživatel', password: 'Heslo', remember: 'Zapamatovat heslo',
    loginButton: 'Přihlásit', servers: 'Uložené servery', noServers: 'Zatím žádný server.', addServer: 'Přidat server',
    modeServer: 'Server (8443)', modeVisu: 'Konzole VISU (8446)', address: 'Adresa', probe: 'Ověřit', scan: 'Hledat v síti',
    changed: 'Pozor: certifikát serveru se liší od uloženého otisku!', name: 'Název', trust: 'Důvěřuji tomuto certifikátu (otisk)',
    osChain: 'Ověřovat řetězem certifikátů systému', connect: 'Připojit', integration: 'Instalace', install: 'Nainstalovat',
    uninstall: 'Odinstalovat', forget: 'Zapomenout', current: 'Připojeno:', notConnected: 'Nepřipojeno',
    pinned: 'otisk', osChainShort: 'řetěz OS', lastUser: 'uživatel', savedPassword: 'heslo uloženo',
    product: 'Produkt', version: 'Verze', subject: 'Certifikát', notAfter: 'Platí do', fingerprint: 'Otisk SHA-256',
    chainValid: 'Řetěz platný', ownFingerprint: 'Shoda s otiskem serveru', yes: 'ano', no: 'ne', unknown: 'neuvádí',
    local: 'tento počítač', known: 'uložený', scanned: 'Prohledáno {n} adres v {nets}.', noneFound: 'Žádný server nenalezen.',
    badAddress: 'Neplatná adresa.', offline: 'Server není dostupný.', notIndustry: 'Na adrese neběží INDUSTRY.',
    http: 'Server odpověděl chybou {code}.', unknownServer: 'Neznámý server – potvrďte důvěru certifikátu.',
    cert: 'Certifikát serveru neodpovídá uloženému otisku.', storedInvalid: 'Uložené heslo server odmítl – bylo smazáno.',
    noServer: 'Není vybrán žádný server.', loginFailed: 'Přihlášení selhalo.', installed: 'Nainstalováno v {dir}.',
    notInstalled: 'Aplikace není nainstalována.', runningInstalled: 'Běží nainstalovaná kopie.',
    macDrag: 'Na macOS přetáhněte aplikaci do složky Aplikace.', savedPlaceholder: 'uložené heslo', uninstalled: 'Odinstalováno.',
    scanning: 'Hledám…',
  },
  en: {
    disconnect: 'Disconnect', login: 'Log in', user: 'User', password: 'Password', remember: 'Remember password',
    loginButton: 'Log in', servers: 'Saved servers', noServers: 'No server yet.', addServer: 'Add a server',
    modeServer: 'Server (8443)', modeVisu: 'VISU console (8446)', address: 'Address', probe: 'Test', scan: 'Search the network',
    changed: 'Warning: the server certificate differs from the saved fingerprint!', name: 'Name', trust: 'I trust this certificate (fingerprint)',
    osChain: 'Verify with the system certificate chain', connect: 'Connect', integration: 'Installation', install: 'Install',
    uninstall: 'Uninstall', forget: 'Forget', current: 'Connected:', notConnected: 'Not connected',
    pinned: 'fingerprint', osChainShort: 'OS chain', lastUser: 'user', savedPassword: 'password saved',
    product: 'Product', version: 'Version', subject: 'Certificate', notAfter: 'Valid until', fingerprint: 'SHA-256 fingerprint',
    chainValid: 'Chain valid', ownFingerprint: 'Matches the server\'s fingerprint', yes: 'yes', no: 'no', unknown: 'not given',
    local: 'this computer', known: 'saved', scanned: 'Searched {n} addresses in {nets}.', noneFound: 'No server found.',
    badAddress: 'Invalid address.', offline: 'The server is not reachable.', notIndustry: 'No INDUSTRY server at this address.',
    http: 'The server answered with error {code}.', unknownServer: 'Unknown server – confirm that you trust its certificate.',
    cert: 'The server certificate does not match the saved fingerprint.', storedInvalid: 'The server rejected the saved password – it was deleted.',
    noServer: 'No server selected.', loginFailed: 'Login failed.', installed: 'Installed in {dir}.',
    notInstalled: 'The application is not installed.', runningInstalled: 'The installed copy is running.',
    macDrag: 'On macOS drag the application into the Applications folder.', savedPlaceholder: 'saved password', uninstalled: 'Uninstalled.',
    scanning: 'Searching…',
  },
  de: {
    disconnect: 'Trennen', login: 'Anmeldung', user: 'Benutzer', password: 'Passwort', remember: 'Passwort merken',
    loginButton: 'Anmelden', servers: 'Gespeicherte Server', noServers: 'Noch kein Server.', addServer: 'Server hinzufügen',
    modeServer: 'Server (8443)', modeVisu: 'VISU-Konsole (8446)', address: 'Adresse', probe: 'Prüfen', scan: 'Im Netzwerk suchen',
    changed: 'Achtung: Das Serverzertifikat weicht vom gespeicherten Fingerabdruck ab!', name: 'Name', trust: 'Ich vertraue diesem Zertifikat (Fingerabdruck)',
    osChain: 'Mit der Zertifikatskette des Systems prüfen', connect: 'Verbinden', integration: 'Installation', install: 'Installieren',
    uninstall: 'Deinstallieren', forget: 'Vergessen', current: 'Verbunden:', notConnected: 'Nicht verbunden',
    pinned: 'Fingerabdruck', osChainShort: 'Systemkette', lastUser: 'Benutzer', savedPassword: 'Passwort gespeichert',
    product: 'Produkt', version: 'Version', subject: 'Zertifikat', notAfter: 'Gültig bis', fingerprint: 'SHA-256-Fingerabdruck',
    chainValid: 'Kette gültig', ownFingerprint: 'Stimmt mit dem Fingerabdruck des Servers überein', yes: 'ja', no: 'nein', unknown: 'nicht angegeben',
    local: 'dieser Computer', known: 'gespeichert', scanned: '{n} Adressen in {nets} durchsucht.', noneFound: 'Kein Server gefunden.',
    badAddress: 'Ungültige Adresse.', offline: 'Der Server ist nicht erreichbar.', notIndustry: 'Unter dieser Adresse läuft kein INDUSTRY.',
    http: 'Der Server antwortete mit Fehler {code}.', unknownServer: 'Unbekannter Server – bestätigen Sie das Vertrauen in sein Zertifikat.',
    cert: 'Das Serverzertifikat passt nicht zum gespeicherten Fingerabdruck.', storedInvalid: 'Der Server hat das gespeicherte Passwort abgelehnt – es wurde gelöscht.',
    noServer: 'Kein Server ausgewählt.', loginFailed: 'Anmeldung fehlgeschlagen.', installed: 'Installiert in {dir}.',
    notInstalled: 'Die Anwendung ist nicht installiert.', runningInstalled: 'Die installierte Kopie läuft.',
    macDrag: 'Ziehen Sie die Anwendung unter macOS in den Ordner Programme.', savedPlaceholder: 'gespeichertes Passwort', uninstalled: 'Deinstalliert.',
    scanning: 'Suche…',
  },
};

let lang = 'en';
let state = null;
let probed = null;

function t(key, vars) {
  let s = texts[lang][key] ?? key;
  for (const [k, v] of Object.entries(vars || {})) s = s.replace('{' + k + '}', v);
  return s;
}

async function api(op, body) {
  const init = { headers: { 'X-App-Token': token } };
  if (body !== undefined) {
    init.method = 'POST';
    init.headers['Content-Type'] = 'application/json';
    init.body = JSON.stringify(body);
  }
  return (await fetch('/_app/api/' + op, init)).json();
}

function el(tag, text, cls) {
  const e = document.createElement(tag);
  if (text !== undefined) e.textContent = text;
  if (cls) e.className = cls;
  return e;
}

function button(text, onclick) {
  const b = el('button', text);
  b.onclick = onclick;
  return b;
}

function show(message, warning) {
  $('message').textContent = message || '';
  $('message').className = warning ? 'warning' : '';
  $('message').hidden = !message;
}

// Chyba z odpovědi gateway nebo serveru jako text pro uživatele.
function errorText(e, detail) {
  if (!e) return '';
  if (e.startsWith('http ')) return t('http', { code: e.slice(5) });
  return t(e) + (detail ? ' (' + detail + ')' : '');
}

const mode = () => document.querySelector('input[name="mode"]:checked').value;

function translate() {
  document.documentElement.lang = lang;
  for (const e of document.querySelectorAll('[data-t]')) e.textContent = t(e.dataset.t);
  $('language').value = lang;
  if (state) render();
  if (probed) renderProbe();
}

async function load() {
  state = await api('state');
  render();
}

function render() {
  const cur = state.servers.find(s => s.url === state.current);
  $('current').textContent = cur ? t('current') + ' ' + cur.name + ' (' + cur.url + ')' : t('notConnected');
  $('disconnect').hidden = !cur;
  $('login').hidden = !cur;
  if (cur && $('login').dataset.url !== cur.url) {
    $('login').dataset.url = cur.url;
    $('login-user').value = cur.lastUser || '';
    $('login-password').value = '';
    $('login-remember').checked = cur.savedPassword;
  }
  $('login-password').placeholder = cur && cur.savedPassword ? t('savedPlaceholder') : '';
  if (state.lastError) show(errorText(state.lastError), true);

  $('servers').replaceChildren(...state.servers.map(s => {
    const li = el('li', undefined, s.url === state.current ? 'current' : '');
    li.append(el('strong', s.name), ' ', el('span', s.url), ' ', el('span', s.mode === 'visu' ? 'VISU' : 'Server', 'tag'));
    const details = [s.pinned ? t('pinned') + ' ' + s.fingerprint : t('osChainShort')];
    if (s.lastUser) details.push(t('lastUser') + ' ' + s.lastUser);
    if (s.savedPassword) details.push(t('savedPassword'));
    li.append(el('small', details.join(' · ')));
    li.append(button(t('connect'), () => connect({ url: s.url, mode: s.mode })),
      button(t('forget'), async () => { await api('forget', { url: s.url }); await load(); }));
    return li;
  }));
  $('no-servers').hidden = state.servers.length > 0;

  const i = state.integration;
  $('install').hidden = !i.canInstall;
  $('uninstall').hidden = !i.canInstall || !i.installed;
  $('integration-text').textContent = i.hint ? t(i.hint)
    : (i.installed ? t('installed', { dir: i.installDir }) : t('notInstalled')) + (i.runningInstalled ? ' ' + t('runningInstalled') : '');
  $('about').textContent = 'Brirevan INDUSTRY ' + state.version + ' · ' + state.platform;
}

async function connect(body) {
  const r = await api('connect', body);
  if (!r.success) { show(errorText(r.message), true); return; }
  show('');
  await load();
  $('login-password').focus();
}

async function probe() {
  show('');
  $('probe-result').hidden = true;
  const r = await api('probe', { address: $('address').value, mode: mode() });
  if (!r.success || r.error) { probed = null; show(errorText(r.message || r.error, r.detail), true); return; }
  probed = r;
  const saved = state.servers.find(s => s.url === r.url);
  $('connect-name').value = saved ? saved.name : '';
  $('connect-user').value = saved && saved.lastUser || '';
  $('trust').checked = false;
  $('os-chain').checked = false;
  renderProbe();
}

function renderProbe() {
  const r = probed;
  const rows = [['product', r.product], ['version', r.version], ['subject', r.subject], ['notAfter', r.notAfter],
    ['fingerprint', r.fingerprintPretty], ['chainValid', r.chainValid ? t('yes') : t('no')],
    ['ownFingerprint', r.serverFingerprint ? (r.serverFingerprint.toUpperCase() === r.fingerprint ? t('yes') : t('no')) : t('unknown')]];
  $('probe-info').replaceChildren(...rows.filter(([, v]) => v !== undefined)
    .flatMap(([k, v]) => [el('dt', t(k)), el('dd', v)]));
  $('changed').hidden = !r.changed;
  $('os-chain-label').hidden = !r.chainValid;
  $('probe-result').hidden = false;
}

$('probe').onclick = probe;
$('address').onkeydown = e => { if (e.key === 'Enter') probe(); };

$('connect').onclick = () => {
  const body = { url: probed.url, mode: mode(), name: $('connect-name').value, user: $('connect-user').value };
  if ($('os-chain').checked) body.trust = '';
  else if ($('trust').checked) body.trust = probed.fingerprint || '';
  connect(body);
};

$('scan').onclick = async () => {
  show(t('scanning'));
  $('scan').disabled = true;
  try {
    const r = await api('scan', { mode: mode() });
    show('');
    $('scan-summary').textContent = t('scanned', { n: r.scanned, nets: r.networks.join(', ') }) + (r.servers.length ? '' : ' ' + t('noneFound'));
    $('found').replaceChildren(...r.servers.map(f => {
      const flags = [f.local && t('local'), f.known && t('known')].filter(x => x).join(', ');
      const li = el('li');
      li.append(button(f.url + ' – ' + (f.host || f.ip) + ' – ' + f.product + ' ' + f.version + (flags ? ' (' + flags + ')' : ''), () => {
        $('address').value = f.url;
        probe();
      }));
      return li;
    }));
    $('scan-result').hidden = false;
  } finally { $('scan').disabled = false; }
};

$('login-button').onclick = async () => {
  show('');
  const r = await api('login', { user: $('login-user').value, password: $('login-password').value,
    remember: $('login-remember').checked, language: lang });
  $('login-password').value = '';
  if (r.message) { show(errorText(r.message), true); return; }
  if (r.error) { show(errorText(r.error), true); return; }
  if (r.status === 200 && r.data && typeof r.data.apiKey === 'string') {
    localStorage.setItem('apiKey', r.data.apiKey);
    location.href = '/';
    return;
  }
  const serverMessage = r.data && typeof r.data === 'object' && r.data.message;
  show(r.storedInvalid ? t('storedInvalid') : serverMessage || (r.status ? t('http', { code: r.status }) : t('loginFailed')), true);
  await load();
};
$('login-password').onkeydown = e => { if (e.key === 'Enter') $('login-button').click(); };

$('disconnect').onclick = async () => { await api('disconnect', {}); show(''); await load(); };

$('language').onchange = async () => {
  lang = $('language').value;
  await api('settings', { language: lang });
  show('');
  translate();
};

$('install').onclick = async () => {
  const r = await api('install', {});
  show(r.success ? '' : r.message, !r.success);
  if (!r.relaunch) await load();
};
$('uninstall').onclick = async () => {
  const r = await api('uninstall', {});
  show(r.success ? t('uninstalled') : r.message, !r.success);
  await load();
};

(async () => {
  state = await api('state');
  const system = (navigator.language || '').slice(0, 2);
  lang = texts[state.language] ? state.language : texts[system] ? system : 'en';
  translate();
})();
