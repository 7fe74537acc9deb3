// Runs once in every script engine before the script itself (ScriptContext).
// It captures the host bridges (__call, __catalog, __commandNames, __log, __register, __listen,
// __timer, __cancelTimer, __settings), removes them from the global scope, and builds the
// script API on them: the frozen `daw` and `console` objects. The host keeps `__dispatch`
// (event delivery) and deletes it from the global scope afterwards.
(() => {
  const g = globalThis;
  const bridge = {
    call: g.__call, catalog: g.__catalog, names: g.__commandNames, log: g.__log,
    register: g.__register, listen: g.__listen, timer: g.__timer, cancel: g.__cancelTimer,
    settings: g.__settings,
  };
  for (const name of Object.keys(bridge)) delete g['__' + (name === 'names' ? 'commandNames' : name === 'cancel' ? 'cancelTimer' : name)];

  // Every bridge answers with an envelope: { ok: true, json } or { ok: false, error }.
  const open = text => {
    const envelope = JSON.parse(text);
    if (!envelope.ok) throw new Error(envelope.error);
    return envelope.json === undefined || envelope.json === null ? null : JSON.parse(envelope.json);
  };

  const call = (name, args) => open(bridge.call(String(name), JSON.stringify(args === undefined ? {} : args)));
  const text = values => values.map(v => typeof v === 'string' ? v : JSON.stringify(v)).join(' ');

  // Event listeners: daw.on(name, fn). A handler returning true consumes the event (MIDI).
  const handlers = Object.create(null);
  g.__dispatch = (name, json) => {
    const list = handlers[name];
    if (!list) return false;
    const data = JSON.parse(json);
    let handled = false;
    for (const handler of list.slice()) if (handler(data) === true) handled = true;
    return handled;
  };

  const timer = (fn, interval, kind) => {
    if (typeof fn !== 'function') throw new TypeError('A timer needs a function.');
    return Number(open(bridge.timer(json => fn(JSON.parse(json)), Number(interval), kind)));
  };

  const settings = (operation, key, value) =>
    open(bridge.settings(operation, key === undefined ? '' : String(key), JSON.stringify(value === undefined ? null : value)));

  const daw = {
    /** Runs one command by name with an arguments object; returns its result. */
    call,
    /** The commands a script may run: [{ name, title, description, parameters, ... }]. */
    catalog: () => open(bridge.catalog()),
    commands: () => open(bridge.names()),
    on: (name, fn) => {
      if (typeof fn !== 'function') throw new TypeError('daw.on needs an event name and a function.');
      (handlers[name] ||= []).push(fn);
      open(bridge.listen(String(name), true));
    },
    off: (name, fn) => {
      const list = handlers[name];
      if (!list) return;
      const rest = fn ? list.filter(h => h !== fn) : [];
      if (rest.length) { handlers[name] = rest; return; }
      delete handlers[name];
      open(bridge.listen(String(name), false));
    },
    /** Repeats fn every `ms` milliseconds; returns a timer id for daw.cancel. */
    every: (ms, fn) => timer(fn, ms, 'interval'),
    /** Runs fn once after `ms` milliseconds. */
    after: (ms, fn) => timer(fn, ms, 'timeout'),
    /** Repeats fn every `beats` beats of the transport. */
    everyBeats: (beats, fn) => timer(fn, beats, 'beats'),
    cancel: id => { open(bridge.cancel(Number(id))); },
    /** Adds a command to the script's menu; fn runs when it is chosen. */
    command: (name, fn) => {
      if (typeof fn !== 'function') throw new TypeError('daw.command needs a name and a function.');
      open(bridge.register(String(name), fn));
    },
    settings: Object.freeze({
      get: key => { const r = settings('get', key); return r && r.found ? r.value : undefined; },
      set: (key, value) => { settings('set', key, value); },
      remove: key => settings('remove', key) === true,
      keys: () => settings('keys'),
      clear: () => { settings('clear'); },
    }),
    setTempo: bpm => call('song.setTempo', { bpm: Number(bpm) }),
  };

  // One namespace per command area: daw.track.setMute({ trackId, mute }) runs "track.setMute".
  for (const name of open(bridge.names())) {
    const dot = name.indexOf('.');
    if (dot <= 0) continue;
    const area = name.slice(0, dot), action = name.slice(dot + 1);
    if (area in daw && (typeof daw[area] !== 'object' || Object.isFrozen(daw[area]))) continue;
    const target = (daw[area] ||= {});
    if (!(action in target)) target[action] = args => call(name, args);
  }

  // The song's tracks as objects: daw.song.tracks(), daw.song.track('Bass').volume = 0.7.
  const song = (daw.song ||= {});
  const trackObject = info => {
    const id = info.id;
    const find = () => (call('song.info').tracks || []).find(t => t.id === id) || info;
    return Object.freeze({
      id,
      get name() { return find().name; },
      set name(value) { call('track.rename', { trackId: id, name: String(value) }); },
      /** Linear gain: 1 is 0 dB. */
      get volume() { const db = find().volumeDb; return db <= -70 ? 0 : Math.pow(10, db / 20); },
      set volume(value) { call('track.setVolume', { trackId: id, db: value <= 0 ? -70 : 20 * Math.log10(value) }); },
      get volumeDb() { return find().volumeDb; },
      set volumeDb(value) { call('track.setVolume', { trackId: id, db: Number(value) }); },
      get pan() { return find().pan; },
      set pan(value) { call('track.setPan', { trackId: id, pan: Number(value) }); },
      get mute() { return find().mute; },
      set mute(value) { call('track.setMute', { trackId: id, mute: !!value }); },
      get solo() { return find().solo; },
      set solo(value) { call('track.setSolo', { trackId: id, solo: !!value }); },
    });
  };
  song.tracks = () => (call('song.info').tracks || []).map(trackObject);
  song.track = nameOrId => {
    const info = (call('song.info').tracks || []).find(t => t.id === nameOrId || t.name === nameOrId);
    return info ? trackObject(info) : null;
  };

  for (const area of Object.keys(daw)) if (daw[area] && typeof daw[area] === 'object') Object.freeze(daw[area]);
  g.daw = Object.freeze(daw);
  g.console = Object.freeze({
    log: (...values) => { open(bridge.log('info', text(values))); },
    info: (...values) => { open(bridge.log('info', text(values))); },
    warn: (...values) => { open(bridge.log('warn', text(values))); },
    error: (...values) => { open(bridge.log('error', text(values))); },
  });
})();
