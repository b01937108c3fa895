// The pages of the web module: sign-in, archive, burning, jobs, query/retrieve, nodes and users.
// Every text goes through the translation table of /api/lang/{code}, keyed by the English text.
'use strict';
(() => {
  const web = window.chrome && window.chrome.webview;
  const ROLES = { viewer: 'Viewer', operator: 'Operator', 'operator-noviewer': 'Operator without images', admin: 'Administrator' };
  const KINDS = { pdf: 'PDF', report: 'Report', presentation: 'Presentation state', video: 'Video' };
  const OUTCOMES = {
    Removed: 'The job was removed.', CancelRequested: 'The publisher was asked to stop the job.',
    StillStopping: 'The job is still stopping.', CannotStop: 'The job cannot be stopped.',
    RemovedFilesKept: 'The job was removed; its files were kept.'
  };
  let T = {}, me = null, screen = null, back = null, stamp = null, reload = null, noteTimer = 0;
  const sel = new Map();                      // studyUid -> text: the studies ticked for burning
  const burn = { copies: 1, mode: 'separate', anonymize: false, estimate: null, prep: null, last: null };
  const search = { f: {}, sort: 'studyDate', dir: 'desc', skip: 0, take: 50 };
  const browse = { q: '', patient: null };
  const remote = { node: '', f: { max: 500 }, found: [], picked: new Set(), method: '' };

  // ------------------------------------------------------------------ helpers

  function t(s, ...a) {
    const r = (T[s] || s);
    return a.length ? r.replace(/\{(\d+)\}/g, (m, i) => a[i] ?? m) : r;
  }

  function h(tag, props, ...kids) {
    const e = document.createElement(tag);
    for (const [k, v] of Object.entries(props || {})) {
      if (v == null || v === false) continue;
      if (k.startsWith('on')) e.addEventListener(k.slice(2), v);
      else if (k === 'class') e.className = v;
      else if (typeof v !== 'string' && k in e) e[k] = v;
      else e.setAttribute(k, v === true ? '' : v);
    }
    for (const c of kidsOf(kids)) e.append(c.nodeType ? c : String(c));
    return e;
  }

  // append and replaceChildren would write null as text
  const kidsOf = kids => kids.flat(2).filter(c => c != null && c !== false);
  const add = (e, ...kids) => e.append(...kidsOf(kids));
  const put = (e, ...kids) => e.replaceChildren(...kidsOf(kids));

  const isOp = () => me && ['operator', 'operator-noviewer', 'admin'].includes(me.role);
  const isAdmin = () => me && me.role === 'admin';
  const enc = encodeURIComponent;
  const d8 = s => s && /^\d{8}$/.test(s) ? `${s.slice(0, 4)}-${s.slice(4, 6)}-${s.slice(6)}` : (s || '');
  const when = s => s ? String(s).replace('T', ' ').slice(0, 19) : '';
  function size(n) {
    n = +n || 0;
    let i = 0;
    while (n >= 1024 && i < 4) { n /= 1024; i++; }
    return (i ? n.toFixed(1) : n) + ' ' + ['B', 'KB', 'MB', 'GB', 'TB'][i];
  }

  function note(msg, bad) {
    const n = document.getElementById('note');
    n.textContent = msg;
    n.className = bad ? 'bad' : 'good';
    n.hidden = !msg;
    clearTimeout(noteTimer);
    noteTimer = setTimeout(() => { n.hidden = true; }, bad ? 10000 : 5000);
  }

  async function run(fn) {
    try { await fn(); } catch (x) { if (x.message) note(x.message, true); }
  }

  async function api(method, url, body) {
    const o = { method, credentials: 'same-origin', headers: {} };
    if (method !== 'GET') o.headers['X-DCMburner'] = '1';
    if (body !== undefined) { o.headers['Content-Type'] = 'application/json'; o.body = JSON.stringify(body); }
    const r = await fetch(url, o);
    if (r.status === 401 && me) { login(); throw new Error(''); }
    const data = (r.headers.get('Content-Type') || '').includes('json') ? await r.json() : null;
    if (!r.ok) throw new Error(data && data.error ? t(data.error) : t('The request failed ({0}).', r.status));
    return data;
  }

  const field = (label, input) => h('label', { class: 'field' }, h('span', null, t(label)), input);
  const check = (label, input) => h('label', { class: 'chk' }, input, t(label));

  function input(obj, key, attrs = {}) {
    const box = attrs.type === 'checkbox';
    const e = h('input', Object.assign({}, attrs, box ? { checked: !!obj[key] } : { value: obj[key] ?? '' }));
    e.addEventListener(box ? 'change' : 'input', () => { obj[key] = box ? e.checked : e.value; });
    return e;
  }

  // options: [value, label already translated]
  function choice(obj, key, options) {
    const e = h('select', null, options.map(([v, l]) => h('option', { value: v }, l)));
    e.value = obj[key] ?? '';
    e.addEventListener('change', () => { obj[key] = e.value; });
    return e;
  }

  function button(label, fn, cls) {
    return h('button', {
      type: 'button', class: cls,
      onclick: async ev => {
        const b = ev.currentTarget;
        b.disabled = true;
        try { await run(fn); } finally { b.disabled = false; }
      }
    }, t(label));
  }

  const form = (fn, ...kids) => h('form', { class: 'form', onsubmit: ev => { ev.preventDefault(); run(fn); } }, kids);
  const submit = label => h('button', { type: 'submit', class: 'primary' }, t(label));

  // cols: [label, cell(row), sortKey]; o: { click, cls, color, sort: { key, dir, set } }
  function table(cols, rows, o = {}) {
    const head = cols.map(([label, , key]) => {
      const th = h('th', null, label ? t(label) : '');
      if (key && o.sort) {
        th.className = 'sort' + (o.sort.key === key ? ' ' + o.sort.dir : '');
        th.addEventListener('click', () => o.sort.set(key));
      }
      return th;
    });
    const body = rows.map(r => {
      const tr = h('tr', { class: o.cls ? o.cls(r) : null }, cols.map(c => h('td', null, c[1](r))));
      const color = o.color && o.color(r);
      if (color && tr.firstChild) tr.firstChild.style.borderInlineStart = '5px solid ' + color;
      if (o.click) {
        tr.classList.add('click');
        tr.addEventListener('click', ev => {
          if (ev.target.closest('input,button,a,select')) return;
          for (const x of tr.parentNode.children) x.classList.remove('cur');
          tr.classList.add('cur');
          run(() => o.click(r, tr));
        });
      }
      return tr;
    });
    if (!rows.length) body.push(h('tr', null, h('td', { colSpan: cols.length, class: 'empty' }, t('Nothing found.'))));
    return h('table', { class: 'list ' + (o.kind || '') }, h('thead', null, h('tr', null, head)), h('tbody', null, body));
  }

  // The tick box of one study for burning.
  function pick(uid, label) {
    const e = h('input', { type: 'checkbox', checked: sel.has(uid), 'data-uid': uid, title: t('Select for burning') });
    e.addEventListener('change', () => { if (e.checked) sel.set(uid, label); else sel.delete(uid); selChanged(); });
    return e;
  }

  // The tick box of all studies of a list.
  function pickAll(list, label) {
    const e = h('input', { type: 'checkbox', checked: list.length > 0 && list.every(s => sel.has(s.studyUid)) });
    e.addEventListener('change', () => {
      for (const s of list) { if (e.checked) sel.set(s.studyUid, label(s)); else sel.delete(s.studyUid); }
      selChanged();
    });
    return e;
  }

  const studyLabel = s => [s.patientNameAll || s.patientName || s.nameDisplay, d8(s.studyDate), s.description]
    .filter(Boolean).join(' · ');

  function selChanged() {
    for (const e of document.querySelectorAll('input[data-uid]')) e.checked = sel.has(e.dataset.uid);
    burn.estimate = null;
    const p = document.getElementById('burn');
    if (p) fillBurn(p);
  }

  // ------------------------------------------------------------------ language, look, sign-in

  async function useLanguage(code) {
    try {
      const r = await api('GET', '/api/lang/' + enc(code || 'en'));
      T = r.table || {};
      document.documentElement.lang = r.code;
      document.documentElement.dir = r.rtl ? 'rtl' : 'ltr';
    } catch { T = {}; }
  }

  function applyLook() {
    document.documentElement.className = 'st-' + (me.style || 'dark');
    const root = document.documentElement.style, pc = me.panelColors || {};
    for (const k of ['patient', 'study', 'series', 'image', 'select']) {
      if (pc[k]) root.setProperty('--pc-' + k, pc[k]); else root.removeProperty('--pc-' + k);
    }
  }

  async function start() {
    const r = await fetch('/api/me', { credentials: 'same-origin' });
    if (!r.ok) return login();
    me = await r.json();
    if (me.language) await useLanguage(me.language);
    applyLook();
    shell();
    const v = new URLSearchParams(location.search).get('view');
    show(v === 'admin' || v === 'users' ? v : null);
    if (isOp()) {
      const running = await api('GET', '/api/burn/running').catch(() => ({}));
      if (running && running.id) follow(running.id);
    }
  }

  async function login() {
    me = null;
    stamp = null;
    const langs = await api('GET', '/api/languages').catch(() => []);
    const first = (await api('GET', '/api/first-run').catch(() => ({}))).firstRun;
    const nav = (navigator.language || 'en').slice(0, 2);
    const f = { user: '', password: '', repeat: '', lang: document.documentElement.lang !== 'en' ? document.documentElement.lang : (langs.some(l => l.code === nav) ? nav : 'en') };
    if (f.lang !== 'en' && !Object.keys(T).length) await useLanguage(f.lang);
    const lang = choice(f, 'lang', langs.map(l => [l.code, l.name]));
    lang.addEventListener('change', () => run(async () => { await useLanguage(f.lang); login(); }));
    const signIn = async (user, password) => { await api('POST', '/api/login', { user, password }); await start(); };
    put(document.getElementById('app'), h('div', { class: 'login' },
      h('h1', null, 'DCMburner'), field('Language', lang),
      first
        ? form(async () => {
            if (f.password !== f.repeat) throw new Error(t('The two passwords differ.'));
            await api('POST', '/api/first-run', { password: f.password });
            await signIn('admin', f.password);
          },
          h('h2', null, t('Create the administrator')),
          h('p', null, t('No user exists yet. Choose the password of the administrator "admin".')),
          field('Password', input(f, 'password', { type: 'password', autocomplete: 'new-password', required: true })),
          field('Repeat the password', input(f, 'repeat', { type: 'password', autocomplete: 'new-password', required: true })),
          submit('Create the administrator'))
        : form(() => signIn(f.user, f.password),
          h('h2', null, t('Sign in')),
          field('User name', input(f, 'user', { autocomplete: 'username', required: true })),
          field('Password', input(f, 'password', { type: 'password', autocomplete: 'current-password', required: true })),
          submit('Sign in'))));
  }

  async function logout() {
    await api('POST', '/api/logout');
    sel.clear();
    history.replaceState(null, '', location.pathname);
    login();
  }

  // ------------------------------------------------------------------ frame and screens

  const SCREENS = [[null, 'Patients'], ['archive', 'Search'], ['remote', 'Query/Retrieve'], ['jobs', 'Jobs']];

  function shell() {
    const nav = SCREENS.concat(isAdmin() ? [['admin', 'DICOM nodes'], ['users', 'Users']] : [['users', 'My account']]);
    put(document.getElementById('app'),
      h('header', null,
        h('b', { class: 'logo' }, 'DCMburner'),
        h('nav', null, nav.map(([k, l]) => h('button', { type: 'button', 'data-screen': k || '', onclick: () => show(k) }, t(l)))),
        h('span', { id: 'status', class: 'muted' }),
        h('span', { class: 'user' }, `${me.user} (${t(ROLES[me.role] || me.role)})`),
        button('Sign out', logout)),
      h('main', { id: 'main' }));
    loadStatus();
  }

  async function loadStatus() {
    const el = document.getElementById('status');
    if (!el) return;
    const [s, a] = await Promise.all([api('GET', '/api/status'), api('GET', '/api/activity')]).catch(() => []);
    if (!s) return;
    el.textContent = [t('{0} studies', s.studies), t('AE {0}', s.localAe),
      s.demoMinutes != null ? t('Demo: {0} minutes left', s.demoMinutes) : '',
      a && a.receiving ? t('Receiving images…') : ''].filter(Boolean).join(' · ');
  }

  // The page as the desktop app names it: null for the patients, "archive", "remote", "jobs"; a study
  // counts as the page it was opened from.
  const cur = () => screen === 'study' ? back : screen;

  function show(s, arg) {
    if (s !== 'study') back = s;
    screen = s;
    reload = null;
    for (const b of document.querySelectorAll('nav button')) b.classList.toggle('on', (b.dataset.screen || null) === cur());
    const main = h('main', { id: 'main' });
    document.getElementById('main').replaceWith(main);
    const fn = { archive: showArchive, study: showStudy, remote: showRemote, jobs: showJobs, admin: showAdmin, users: showUsers }[s] || showBrowse;
    run(() => fn(main, arg));
    history.replaceState(null, '', s === 'admin' || s === 'users' ? '?view=' + s : location.pathname);
    if (web) web.postMessage({ type: 'screen', page: cur() });
  }

  function refresh() {
    loadStatus();
    if (reload) run(reload);
  }

  async function tick() {
    if (!me || document.hidden) return;
    try {
      const s = await api('GET', '/api/stamp');
      const changed = stamp !== null && s.stamp !== stamp;
      stamp = s.stamp;
      if (changed || screen === 'jobs' || screen === 'remote') refresh();
      else loadStatus();
    } catch { /* shown on the next call */ }
  }

  // ------------------------------------------------------------------ patients

  function showBrowse(main) {
    const list = h('div'), studies = h('div');
    const q = input(browse, 'q', { type: 'search', placeholder: t('Name or patient ID (* and ? allowed)') });
    let timer = 0;
    q.addEventListener('input', () => { clearTimeout(timer); timer = setTimeout(() => run(load), 300); });
    add(main, h('div', { class: 'cols' },
      h('section', { class: 'grow' }, h('h2', null, t('Patients')), q, list, studies),
      h('aside', null, burnPanel())));

    async function load() {
      const ps = await api('GET', '/api/patients' + (browse.q ? '?q=' + enc(browse.q) : ''));
      put(list, table([
        ['Name', p => h('span', { title: p.name }, p.nameDisplay || p.name)],
        ['Patient ID', p => p.patientId], ['Birth date', p => d8(p.birthDate)], ['Sex', p => p.sex],
        ['Studies', p => p.burned ? t('{0} ({1} burned)', p.studies, p.burned) : p.studies],
        ['State', p => p.error ? h('span', { class: 'err', title: p.critical || '' }, t('{0} with an error', p.error))
          : p.pendingStudies ? h('span', { class: 'busy' }, t('{0} in a job', p.pendingStudies)) : '']
      ], ps, {
        kind: 'lp', color: p => p.color,
        cls: p => browse.patient && p.patientId === browse.patient.patientId ? 'cur' : '',
        click: p => { browse.patient = p; return loadStudies(); }
      }));
      if (browse.patient && !ps.some(p => p.patientId === browse.patient.patientId)) browse.patient = null;
      if (browse.patient) await loadStudies(); else put(studies);
    }

    async function loadStudies() {
      const p = browse.patient;
      const ss = await api('GET', '/api/patients/studies?id=' + enc(p.patientId));
      const label = s => studyLabel(Object.assign({ nameDisplay: p.nameDisplay || p.name }, s));
      put(studies,
        h('h2', null, p.nameDisplay || p.name, ' ', h('small', { class: 'muted' }, p.patientId)),
        h('div', { class: 'bar' }, check('Select all', pickAll(ss, label)),
          isOp() && button('Delete patient', async () => {
            if (!confirm(t('Delete all {0} studies of this patient from the archive?', ss.length))) return;
            await api('DELETE', '/api/patients?id=' + enc(p.patientId));
            for (const s of ss) sel.delete(s.studyUid);
            browse.patient = null;
            selChanged();
            note(t('The patient was deleted.'));
            await load();
          }, 'danger')),
        table([
          ['', s => pick(s.studyUid, label(s))],
          ['Date', s => d8(s.studyDate)], ['Description', s => s.description], ['Accession number', s => s.accession],
          ['Modalities', s => s.modalities], ['Images', s => s.images], ['Size', s => size(s.bytes)],
          ['Burned', s => s.burned ? t('yes') : ''],
          ['State', s => s.state ? h('span', { class: s.state === 'error' ? 'err' : 'busy', title: s.message || '' },
            s.state === 'error' ? t('Error') + ': ' + (s.message || '') : t('In a job')) : '']
        ], ss, { kind: 'ls', color: s => s.color, click: s => show('study', s.studyUid) }));
    }

    reload = load;
    return load();
  }

  // ------------------------------------------------------------------ archive search

  function showArchive(main) {
    const f = search.f, out = h('div');
    const texts = [['patientName', 'Patient name'], ['patientId', 'Patient ID'], ['accession', 'Accession number'],
      ['studyId', 'Study ID'], ['description', 'Description'], ['referringPhysician', 'Referring physician'],
      ['sourceAe', 'Source AE'], ['modality', 'Modality']];
    const dates = [['dateFrom', 'Study date from'], ['dateTo', 'Study date to'],
      ['receivedFrom', 'Received from'], ['receivedTo', 'Received to']];
    add(main, h('div', { class: 'cols' },
      h('section', { class: 'grow' },
        h('h2', null, t('Search the archive')),
        form(() => { search.skip = 0; return load(); },
          h('div', { class: 'grid' },
            texts.map(([k, l]) => field(l, input(f, k, { type: 'search' }))),
            dates.map(([k, l]) => field(l, input(f, k, { type: 'date' }))),
            field('Burned', choice(f, 'burned', [['', t('All')], ['yes', t('Burned')], ['no', t('Not burned')]])),
            check('Only studies in open jobs', input(f, 'pending', { type: 'checkbox' }))),
          h('div', { class: 'bar' }, submit('Search'),
            button('Clear', () => { search.f = {}; search.skip = 0; show('archive'); }))),
        out),
      h('aside', null, burnPanel())));

    async function load() {
      const p = new URLSearchParams();
      for (const [k, v] of Object.entries(f)) {
        if (!v || k === 'pending') continue;
        p.set(k, k.startsWith('date') ? v.replace(/-/g, '') : k === 'receivedTo' ? v + ' 23:59:59' : v);
      }
      if (f.pending) p.set('queries', 'pending');
      for (const k of ['sort', 'dir', 'skip', 'take']) p.set(k, search[k]);
      const r = await api('GET', '/api/studies?' + p);
      const sort = k => {
        search.dir = search.sort === k && search.dir === 'asc' ? 'desc' : 'asc';
        search.sort = k;
        search.skip = 0;
        run(load);
      };
      const page = d => () => { search.skip = Math.max(0, search.skip + d * search.take); return load(); };
      put(out,
        h('div', { class: 'bar' },
          h('span', null, t('{0}–{1} of {2} studies', r.total ? search.skip + 1 : 0, search.skip + r.items.length, r.total)),
          search.skip > 0 && button('Previous', page(-1)),
          search.skip + r.items.length < r.total && button('Next', page(1)),
          check('Select all on this page', pickAll(r.items, studyLabel))),
        table([
          ['', s => pick(s.studyUid, studyLabel(s))],
          ['Patient name', s => h('span', { title: s.patientName }, s.patientNameAll || s.patientName), 'patientName'],
          ['Patient ID', s => s.patientId, 'patientId'], ['Birth date', s => d8(s.birthDate)],
          ['Study date', s => d8(s.studyDate), 'studyDate'], ['Description', s => s.description, 'description'],
          ['Accession number', s => s.accession, 'accessionNumber'], ['Modalities', s => s.modalities],
          ['Source AE', s => s.sourceAe], ['Images', s => s.imageCount, 'images'], ['Size', s => size(s.bytes)],
          ['Burned', s => s.burned ? t('yes') : ''], ['Received', s => when(s.receivedAt), 'received']
        ], r.items, { kind: 'ls', sort: { key: search.sort, dir: search.dir, set: sort }, click: s => show('study', s.studyUid) }));
    }

    reload = load;
    return load();
  }

  // ------------------------------------------------------------------ one study

  async function showStudy(main, uid) {
    const r = await api('GET', '/api/studies?take=1&studyUids=' + enc(uid));
    const s = r.items[0];
    if (!s) { note(t('Unknown study.'), true); return show(back); }
    const series = await api('GET', `/api/studies/${uid}/series`);
    const thumbs = h('div', { class: 'thumbs' }), view = h('div', { class: 'viewer' });
    const info = [['Patient ID', s.patientId], ['Birth date', d8(s.birthDate)], ['Sex', s.sex],
      ['Study date', d8(s.studyDate) + ' ' + (s.studyTime || '').slice(0, 4).replace(/(\d\d)(\d\d)/, '$1:$2')],
      ['Description', s.description], ['Accession number', s.accession], ['Study ID', s.studyId],
      ['Referring physician', s.referring], ['Modalities', s.modalities], ['Source AE', s.sourceAe],
      ['Images', s.imageCount], ['Size', size(s.bytes)], ['Burned', s.burned ? t('yes') : t('no')],
      ['Received', when(s.receivedAt)]];
    add(main,
      h('div', { class: 'bar' }, button('Back', () => show(back)),
        h('h2', null, s.patientNameAll || s.patientName)),
      h('dl', { class: 'info' }, info.map(([k, v]) => [h('dt', null, t(k)), h('dd', null, v ?? '')])),
      h('div', { class: 'bar' },
        check('Select for burning', pick(uid, studyLabel(s))),
        web && button('Open in the viewer', () => web.postMessage({ type: 'viewer', studyUid: uid })),
        isOp() && button('Delete study', async () => {
          if (!confirm(t('Delete this study from the archive?'))) return;
          await api('DELETE', '/api/studies/' + enc(uid));
          sel.delete(uid);
          note(t('The study was deleted.'));
          show(back);
        }, 'danger')),
      h('div', { class: 'cols' },
        h('section', { class: 'series' },
          h('h3', null, t('Series')),
          table([['#', x => x.number], ['Modality', x => x.modality], ['Description', x => x.description],
            ['Images', x => x.imageCount]], series, { kind: 'lse', click: openSeries }),
          thumbs),
        h('section', { class: 'grow' }, view)));

    async function openSeries(se) {
      const list = await api('GET', `/api/series/${se.seriesUid}/images`);
      if (me.hideImages) {
        put(thumbs, h('p', { class: 'muted' }, t('{0} images. Images are not shown for this user.', list.length)));
        return;
      }
      put(thumbs, ...list.map(i => {
        const fig = h('figure', { class: 'thumb', tabIndex: 0 },
          h('img', { src: `/api/images/${i.sopUid}/thumb`, alt: '', loading: 'lazy' }),
          h('figcaption', null, '#' + i.instanceNumber,
            KINDS[i.classify] ? ' ' + t(KINDS[i.classify]) : '', i.frames > 1 ? ' ' + t('({0} frames)', i.frames) : ''));
        fig.addEventListener('click', () => {
          for (const x of thumbs.children) x.classList.remove('cur');
          fig.classList.add('cur');
          run(() => openImage(view, i));
        });
        return fig;
      }));
      if (thumbs.firstChild) thumbs.firstChild.click();
    }

    if (series.length) {
      main.querySelector('table.lse tbody tr').classList.add('cur');
      await openSeries(series[0]);
    }
  }

  async function openImage(view, i) {
    const src = `/api/images/${i.sopUid}/`;
    if (i.classify === 'pdf') {
      put(view, h('iframe', { src: src + 'document', title: t('PDF') }),
        h('a', { href: src + 'document', target: '_blank', rel: 'noopener' }, t('Open the document')));
    } else if (i.classify === 'video') {
      put(view, h('video', { src: src + 'video', controls: true }));
    } else if (i.classify === 'report') {
      const rep = await api('GET', src + 'report');
      put(view, h('div', { class: 'report' }, h('h3', null, rep.title),
        rep.lines.map(l => {
          const e = h('div', null, l.relationship ? h('span', { class: 'muted' }, l.relationship + ' ') : '',
            l.label ? h('b', null, l.label + (l.value ? ': ' : '')) : '', l.value);
          e.style.paddingInlineStart = (l.depth || 0) * 1.2 + 'em';
          return e;
        })));
    } else {
      await showPixels(view, i);
    }
  }

  // Draws a frame from /pixels: 8/16-bit little-endian grey values or 8-bit RGB, with the
  // rescale and the windows the headers give.
  async function showPixels(view, i) {
    const canvas = h('canvas'), bar = h('div', { class: 'bar' });
    put(view, bar, canvas);
    const st = { frame: 0, win: 0, px: null };

    async function fetchFrame() {
      const r = await fetch(`/api/images/${i.sopUid}/pixels?frame=${st.frame}`, { credentials: 'same-origin' });
      if (!r.ok) {
        const e = await r.json().catch(() => ({}));
        throw new Error(t(e.error || 'The image could not be shown.'));
      }
      const H = k => r.headers.get('X-' + k) || '';
      const px = {
        rows: +H('Rows'), cols: +H('Columns'), spp: +H('Samples'), bits: +H('Bits'), signed: H('Signed') === '1',
        slope: +H('Slope') || 1, icpt: +H('Intercept') || 0, frames: +H('Frames') || 1, mono1: H('Photometric') === 'MONOCHROME1',
        modality: H('Modality'), spacing: H('Spacing').split(':').map(Number),
        wins: H('Windows').split(';').filter(Boolean).map(w => w.split(':').map(Number)),
        data: new DataView(await r.arrayBuffer())
      };
      const n = px.rows * px.cols;
      if (px.spp !== 3) {
        const v = px.values = new Float32Array(n), dv = px.data;
        let lo = Infinity, hi = -Infinity;
        for (let p = 0; p < n; p++) {
          const raw = px.bits === 16 ? (px.signed ? dv.getInt16(p * 2, true) : dv.getUint16(p * 2, true))
            : (px.signed ? dv.getInt8(p) : dv.getUint8(p));
          const x = v[p] = raw * px.slope + px.icpt;
          if (x < lo) lo = x;
          if (x > hi) hi = x;
        }
        px.wins.push([(lo + hi) / 2, Math.max(1, hi - lo)]);
      }
      st.px = px;
    }

    function draw() {
      const px = st.px, n = px.rows * px.cols;
      canvas.width = px.cols;
      canvas.height = px.rows;
      const ctx = canvas.getContext('2d'), img = ctx.createImageData(px.cols, px.rows), o = img.data;
      if (px.spp === 3) {
        for (let p = 0; p < n; p++) {
          o[p * 4] = px.data.getUint8(p * 3); o[p * 4 + 1] = px.data.getUint8(p * 3 + 1);
          o[p * 4 + 2] = px.data.getUint8(p * 3 + 2); o[p * 4 + 3] = 255;
        }
      } else {
        if (st.win >= px.wins.length) st.win = 0;
        const [c, w] = px.wins[st.win], lo = c - 0.5, span = Math.max(w, 2) - 1;
        for (let p = 0; p < n; p++) {
          let y = ((px.values[p] - lo) / span + 0.5) * 255;
          y = y < 0 ? 0 : y > 255 ? 255 : y;
          if (px.mono1) y = 255 - y;
          o[p * 4] = o[p * 4 + 1] = o[p * 4 + 2] = y;
          o[p * 4 + 3] = 255;
        }
      }
      ctx.putImageData(img, 0, 0);
      const [rs, cs] = px.spacing;
      canvas.style.aspectRatio = rs > 0 && cs > 0 ? `${px.cols * cs} / ${px.rows * rs}` : `${px.cols} / ${px.rows}`;
      controls();
    }

    function controls() {
      const px = st.px, kids = [h('span', { class: 'muted' }, `${px.cols} × ${px.rows}`, px.modality ? ' · ' + px.modality : '')];
      if (px.frames > 1) {
        const range = h('input', { type: 'range', min: 0, max: px.frames - 1, value: String(st.frame) });
        range.addEventListener('change', () => run(async () => { st.frame = +range.value; await fetchFrame(); draw(); }));
        kids.push(h('label', { class: 'chk' }, t('Frame {0} of {1}', st.frame + 1, px.frames), range));
      }
      if (px.spp !== 3) {
        const w = { win: String(st.win) };
        const s = choice(w, 'win', px.wins.map(([c, wd], k) =>
          [String(k), k === px.wins.length - 1 ? t('Full range') : t('Window {0} / {1}', c, wd)]));
        s.addEventListener('change', () => { st.win = +w.win; draw(); });
        kids.push(field('Window', s));
      }
      put(bar, ...kids);
    }

    try {
      await fetchFrame();
      draw();
    } catch (x) {
      put(view, h('p', { class: 'err' }, x.message));
    }
  }

  // ------------------------------------------------------------------ burning

  const burnBody = () => ({ studyUids: [...sel.keys()], copies: Math.max(1, parseInt(burn.copies, 10) || 1), mode: burn.mode });

  function burnPanel() {
    const p = h('section', { id: 'burn', class: 'burn' });
    fillBurn(p);
    return p;
  }

  function fillBurn(p) {
    const n = sel.size, e = burn.estimate;
    put(p,
      h('h2', null, t('Burn')),
      h('p', null, n ? t('{0} studies selected', n) : t('Tick the studies to burn.')),
      n ? h('ul', { class: 'picked' }, [...sel].map(([u, l]) => h('li', null,
        h('button', { type: 'button', class: 'x', title: t('Remove'), onclick: () => { sel.delete(u); selChanged(); } }, '×'), l))) : null,
      n ? button('Clear the selection', () => { sel.clear(); selChanged(); }) : null,
      field('Copies', input(burn, 'copies', { type: 'number', min: 1, max: 99 })),
      field('Patients', choice(burn, 'mode', [['separate', t('One patient per disc')], ['combine', t('All patients on one disc')]])),
      web ? check('Anonymize the export', input(burn, 'anonymize', { type: 'checkbox' })) : null,
      h('div', { class: 'bar' },
        n ? button('Estimate', async () => { burn.estimate = await api('POST', '/api/burn/estimate', burnBody()); fillBurn(p); }) : null,
        n && isOp() && !burn.prep ? button('Burn', startBurn, 'primary') : null),
      e ? h('div', { class: 'estimate' },
        h('p', null, t('{0} patients, {1} studies, {2} images: {3} on {4} disc(s)',
          e.patientCount, e.studyCount, e.imageCount, size(e.totalBytes), e.discCount)),
        e.discs.length ? table([['Disc', d => d.label], ['Medium', d => d.media], ['Images', d => d.imageCount],
          ['Used', d => `${size(d.usedBytes)} / ${size(d.capacityBytes)}`]], e.discs) : null,
        e.media.filter(m => m.supported).map(m => h('div', { class: 'muted' },
          t('{0}: {1} disc(s)', m.media, m.discsNeeded))),
        e.warnings.map(w => h('p', { class: 'err' }, t(w)))) : null,
      h('div', { id: 'prog' }));
    drawProgress();
  }

  async function startBurn() {
    const r = await api('POST', '/api/burn/start', burnBody());
    follow(r.id);
  }

  function follow(id) {
    burn.prep = { id, snap: null };
    burn.last = null;
    const p = document.getElementById('burn');
    if (p) fillBurn(p);
    const poll = async () => {
      if (!burn.prep || burn.prep.id !== id) return;
      try {
        const s = burn.prep.snap = await api('GET', '/api/burn/progress/' + id);
        if (s.state === 'running') { drawProgress(); setTimeout(poll, 700); return; }
        burn.prep = null;
        burn.last = s;
        if (s.state === 'done') {
          sel.clear();
          note(t('{0} disc(s) prepared. The job is in the jobs list.', s.result.length));
        } else if (s.state === 'cancelled') note(t('The preparation was cancelled.'));
        else note(t('The preparation failed: {0}', t(s.error || '')), true);
        selChanged();
        refresh();
      } catch (x) {
        burn.prep = null;
        if (x.message) note(x.message, true);
        selChanged();
      }
    };
    poll();
  }

  function drawProgress() {
    const el = document.getElementById('prog');
    if (!el) return;
    const p = burn.prep, s = p && p.snap, l = burn.last;
    if (p) {
      put(el,
        h('p', null, s && s.discs ? t('Preparing disc {0} of {1} ({2}): {3} of {4} files', s.disc, s.discs, s.label, s.done, s.total)
          : t('Preparing…')),
        h('progress', { max: (s && s.total) || 1, value: (s && s.done) || 0 }),
        isOp() ? button('Cancel', () => api('POST', '/api/burn/cancel/' + p.id), 'danger') : null);
    } else if (l && l.state === 'done') {
      put(el, table([['Disc', d => d.label], ['Medium', d => d.media], ['Files', d => d.items],
        ['Used', d => size(d.usedBytes)]], l.result), button('Show the jobs', () => show('jobs')));
    } else put(el);
  }

  // ------------------------------------------------------------------ jobs, retrievals, imports

  function showJobs(main) {
    const jobs = h('div'), rets = h('div'), imps = h('div');
    const imp = { path: '', recursive: true, deleteImported: false };
    add(main,
      h('h2', null, t('Burn jobs')), jobs,
      h('h2', null, t('Retrievals')), rets,
      h('h2', null, t('Imports')),
      isAdmin() ? form(async () => {
        await api('POST', '/api/import', imp);
        note(t('The import was started.'));
        await load();
      }, h('div', { class: 'bar' },
        field('Folder', input(imp, 'path', { required: true, size: 50 })),
        check('Include subfolders', input(imp, 'recursive', { type: 'checkbox' })),
        check('Delete the files after the import', input(imp, 'deleteImported', { type: 'checkbox' })),
        submit('Import'))) : null,
      imps);

    async function removeJob(j) {
      if (!confirm(t('Remove this job?'))) return;
      let r = await api('DELETE', '/api/jobs/' + enc(j.sessionId));
      if ((r.outcome === 'CannotStop' || r.outcome === 'StillStopping')
        && confirm(t(OUTCOMES[r.outcome]) + ' ' + t('Remove it anyway?'))) {
        r = await api('DELETE', '/api/jobs/' + enc(j.sessionId) + '?force=true');
      }
      note(t(OUTCOMES[r.outcome] || r.outcome));
      await load();
    }

    async function load() {
      const [js, rs, is] = await Promise.all([api('GET', '/api/jobs'), api('GET', '/api/retrievals'), api('GET', '/api/imports')]);
      put(jobs, table([
        ['Created', j => when(j.createdAt)],
        ['State', j => h('span', { class: j.status === 'Error' ? 'err' : j.finished ? 'muted' : 'busy' }, t(j.status || ''))],
        ['Studies', j => j.studies.map(s => h('div', null, [s.patientName, d8(s.studyDate), s.studyDescription].filter(Boolean).join(' · ')))],
        ['Copies', j => j.copies], ['Medium', j => j.media], ['Images', j => j.images], ['Size', j => size(j.bytes)],
        ['Message', j => j.message],
        ['', j => isOp() ? [j.status === 'Error' ? button('Retry', async () => {
          await api('POST', `/api/jobs/${enc(j.sessionId)}/retry`);
          note(t('The job is tried again.'));
          await load();
        }) : null, button('Remove', () => removeJob(j), 'danger')] : null]
      ], js, { cls: j => j.finished ? 'done' : '' }));
      retrievalList(rets, rs);
      put(imps, table([
        ['Started', x => when(x.started)], ['Folder', x => x.path], ['State', x => t(x.state)],
        ['Progress', x => `${x.done} / ${x.total}`], ['Imported', x => x.imported], ['Duplicates', x => x.duplicates],
        ['Rejected', x => x.rejected], ['Failed', x => x.failed], ['Message', x => x.message], ['Finished', x => when(x.finished)]
      ], is));
    }

    reload = load;
    return load();
  }

  function retrievalList(el, rs) {
    put(el, table([
      ['Created', x => when(x.created)], ['Node', x => x.node], ['Study', x => x.title || x.studyUid],
      ['Method', x => x.method], ['State', x => t(x.state)],
      ['Received', x => x.expected ? `${x.received} / ${x.expected}` : x.received], ['Failed', x => x.failed],
      ['Message', x => x.message], ['Finished', x => when(x.finished)]
    ], rs));
  }

  // ------------------------------------------------------------------ query/retrieve

  async function showRemote(main) {
    const nodes = (await api('GET', '/api/nodes')).filter(n => n.enabled);
    if (!nodes.some(n => n.name === remote.node)) remote.node = nodes.length ? nodes[0].name : '';
    const f = remote.f, out = h('div'), rets = h('div');
    const texts = [['patientName', 'Patient name'], ['patientId', 'Patient ID'], ['accessionNumber', 'Accession number'],
      ['studyId', 'Study ID'], ['description', 'Description'], ['referringPhysician', 'Referring physician'],
      ['modality', 'Modality']];
    add(main,
      h('h2', null, t('Query and retrieve')),
      nodes.length ? null : h('p', { class: 'muted' }, t('No DICOM node is set up.')),
      form(find,
        h('div', { class: 'bar' },
          field('Node', choice(remote, 'node', nodes.map(n => [n.name, `${n.name} (${n.aeTitle} @ ${n.host}:${n.port})`]))),
          isOp() ? button('Echo', () => echo(remote.node)) : null),
        h('div', { class: 'grid' },
          texts.map(([k, l]) => field(l, input(f, k, { type: 'search' }))),
          field('Study date from', input(f, 'dateFrom', { type: 'date' })),
          field('Study date to', input(f, 'dateTo', { type: 'date' })),
          field('At most', input(f, 'max', { type: 'number', min: 1 }))),
        isOp() ? h('div', { class: 'bar' }, submit('Find')) : null),
      out, h('h2', null, t('Retrievals')), rets);

    async function find() {
      const criteria = {};
      for (const [k, v] of Object.entries(f)) if (v !== '' && v != null) criteria[k] = k.startsWith('date') ? v.replace(/-/g, '') : v;
      criteria.max = parseInt(f.max, 10) || 500;
      const r = await api('POST', '/api/remote/find', { node: remote.node, criteria });
      remote.found = r.studies;
      remote.picked.clear();
      if (r.truncated) note(t('Only the first {0} studies are shown.', r.studies.length));
      drawFound();
    }

    function drawFound() {
      const box = s => {
        const e = h('input', { type: 'checkbox', checked: remote.picked.has(s.studyUid) });
        e.addEventListener('change', () => { if (e.checked) remote.picked.add(s.studyUid); else remote.picked.delete(s.studyUid); });
        return e;
      };
      put(out,
        h('div', { class: 'bar' }, h('span', null, t('{0} studies found', remote.found.length)),
          field('Method', choice(remote, 'method', [['', t('As set for the node')], ['move', 'C-MOVE'], ['get', 'C-GET']])),
          button('Retrieve the selected studies', retrieve, 'primary')),
        table([
          ['', box], ['Patient name', s => h('span', { title: s.patientName }, s.patientNameAll || s.patientName)], ['Patient ID', s => s.patientId],
          ['Birth date', s => d8(s.birthDate)], ['Study date', s => d8(s.studyDate)], ['Description', s => s.description],
          ['Accession number', s => s.accession], ['Modalities', s => s.modalities], ['Series', s => s.seriesCount],
          ['Images', s => s.imageCount], ['In the archive', s => s.queued ? t('yes') : s.localImages ? t('{0} images', s.localImages) : '']
        ], remote.found));
    }

    async function retrieve() {
      const studies = remote.found.filter(s => remote.picked.has(s.studyUid)).map(s => ({
        studyUid: s.studyUid, title: studyLabel(s), expected: s.imageCount ?? null
      }));
      if (!studies.length) throw new Error(t('Select at least one study.'));
      const r = await api('POST', '/api/remote/retrieve', { node: remote.node, method: remote.method || null, studies });
      note(t('{0} retrievals queued.', r.length));
      await load();
    }

    async function load() { retrievalList(rets, await api('GET', '/api/retrievals')); }

    if (remote.found.length) drawFound();
    reload = load;
    return load();
  }

  async function echo(name) {
    const r = await api('POST', `/api/nodes/${enc(name)}/echo`);
    note(r.ok ? t('{0} answers.', name) : t('{0} does not answer.', name), !r.ok);
  }

  // ------------------------------------------------------------------ nodes (admin)

  async function showAdmin(main) {
    const blank = () => ({ name: '', aeTitle: '', host: '', port: 104, useTls: false, retrieve: 'move', enabled: true });
    let n = blank();
    const list = h('div'), edit = h('div');
    add(main, h('h2', null, t('DICOM nodes')), list, edit);

    function drawForm() {
      put(edit, form(async () => {
        await api('POST', '/api/nodes', Object.assign({}, n, { port: parseInt(n.port, 10) || 0 }));
        note(t('The node was saved.'));
        n = blank();
        await load();
      },
      h('h3', null, t('Add or change a node')),
      h('div', { class: 'grid' },
        field('Name', input(n, 'name', { required: true })),
        field('AE title', input(n, 'aeTitle', { required: true, maxLength: 16 })),
        field('Host', input(n, 'host', { required: true })),
        field('Port', input(n, 'port', { type: 'number', min: 1, max: 65535 })),
        field('Retrieve with', choice(n, 'retrieve', [['move', 'C-MOVE'], ['get', 'C-GET']])),
        check('TLS', input(n, 'useTls', { type: 'checkbox' })),
        check('Enabled', input(n, 'enabled', { type: 'checkbox' }))),
      h('div', { class: 'bar' }, submit('Save'), button('New', () => { n = blank(); drawForm(); }))));
    }

    async function load() {
      const nodes = await api('GET', '/api/nodes');
      put(list, table([
        ['Name', x => x.name], ['AE title', x => x.aeTitle], ['Host', x => x.host], ['Port', x => x.port],
        ['TLS', x => x.useTls ? t('yes') : ''], ['Retrieve with', x => x.retrieve === 'get' ? 'C-GET' : 'C-MOVE'],
        ['Enabled', x => x.enabled ? t('yes') : t('no')],
        ['', x => [button('Echo', () => echo(x.name)), button('Delete', async () => {
          if (!confirm(t('Delete the node {0}?', x.name))) return;
          await api('DELETE', '/api/nodes/' + enc(x.name));
          await load();
        }, 'danger')]]
      ], nodes, { click: x => { n = Object.assign(blank(), x); drawForm(); } }));
      drawForm();
    }

    reload = null;
    return load();
  }

  // ------------------------------------------------------------------ account and users

  async function showUsers(main) {
    const langs = await api('GET', '/api/languages');
    const a = { language: me.language || document.documentElement.lang, current: '', new: '', repeat: '' };
    add(main, h('section', { class: 'box' },
      h('h2', null, t('My account')),
      h('p', null, me.user, ' · ', t(ROLES[me.role] || me.role)),
      form(async () => {
        await api('POST', '/api/account/language', { language: a.language });
        me.language = a.language;
        await useLanguage(a.language);
        shell();
        show('users');
        note(t('The language was saved.'));
      }, h('div', { class: 'bar' }, field('Language', choice(a, 'language', langs.map(l => [l.code, l.name]))), submit('Save the language'))),
      form(async () => {
        if (a.new !== a.repeat) throw new Error(t('The two passwords differ.'));
        await api('POST', '/api/account/password', { current: a.current, new: a.new });
        note(t('The password was changed.'));
        show('users');
      },
      h('h3', null, t('Change the password')),
      h('div', { class: 'grid' },
        field('Current password', input(a, 'current', { type: 'password', autocomplete: 'current-password', required: true })),
        field('New password', input(a, 'new', { type: 'password', autocomplete: 'new-password', required: true })),
        field('Repeat the new password', input(a, 'repeat', { type: 'password', autocomplete: 'new-password', required: true }))),
      h('div', { class: 'bar' }, submit('Change the password')))));
    if (!isAdmin()) return;

    const list = h('div'), u = { name: '', password: '', role: 'viewer' };
    add(main, h('section', { class: 'box' }, h('h2', null, t('Users')), list,
      form(async () => {
        await api('POST', '/api/users', u);
        note(t('The user {0} was saved.', u.name));
        show('users');
      },
      h('h3', null, t('Add a user')),
      h('div', { class: 'grid' },
        field('User name', input(u, 'name', { required: true, autocomplete: 'off' })),
        field('Password', input(u, 'password', { type: 'password', autocomplete: 'new-password', required: true })),
        field('Role', choice(u, 'role', Object.entries(ROLES).map(([k, l]) => [k, t(l)])))),
      h('div', { class: 'bar' }, submit('Add the user')))));

    const users = await api('GET', '/api/users');
    put(list, table([
      ['User name', x => x.name], ['Role', x => t(ROLES[x.role] || x.role)],
      ['', x => x.name.toLowerCase() === String(me.user).toLowerCase() ? null : button('Delete', async () => {
        if (!confirm(t('Delete the user {0}?', x.name))) return;
        await api('DELETE', '/api/users/' + enc(x.name));
        show('users');
      }, 'danger')]
    ], users));
  }

  // ------------------------------------------------------------------ the desktop app's calls

  if (web) {
    window.dcm = {
      toggle(page) {
        if (!me) return null;
        show(page == null || page === 'browse' || page === cur() ? null : page);
        return cur();
      },
      current: () => cur(),
      burn() {
        if (!sel.size) { note(t('Tick the studies to burn.'), true); return; }
        web.postMessage({ type: 'burn', payload: burnBody() });
      },
      export() {
        if (!sel.size) { note(t('Tick the studies to export.'), true); return; }
        web.postMessage({ type: 'export', studyUids: [...sel.keys()], mode: burn.mode === 'combine' ? 'combine' : 'separate', anonymize: !!burn.anonymize });
      },
      exported() { sel.clear(); selChanged(); },
      refresh
    };
  }

  setInterval(tick, 5000);
  run(start);
})();
