// GAS Music Studio phone remote: pairing over /remote/api/pair, then JSON-RPC over /remote/ws.
// The server pushes remote.state, remote.channel and remote.markers; the phone sends commands
// from PhoneRemotePolicy and wraps fader drags in remote.gesture so each drag is one Undo step.
'use strict';
(() => {
  const TOKEN_KEY = 'gas-remote-token';
  const $ = id => document.getElementById(id);
  let socket = null, nextId = 1, retry = 0, state = null, channel = null, allowed = new Set();
  const pending = new Map();

  function show(section) {
    $('pair').hidden = section !== 'pair';
    $('remote').hidden = section !== 'remote';
  }

  // ---- pairing ----
  $('pair-form').addEventListener('submit', async event => {
    event.preventDefault();
    $('pair-error').textContent = '';
    try {
      const response = await fetch('/remote/api/pair', {
        method: 'POST',
        headers: { 'Content-Type': 'application/json' },
        body: JSON.stringify({ code: $('pair-code').value.trim(), name: $('pair-name').value.trim() || 'Phone' }),
      });
      const body = await response.json().catch(() => ({}));
      if (!response.ok || !body.token) throw new Error(body.error || 'Pairing failed.');
      localStorage.setItem(TOKEN_KEY, body.token);
      connect();
    } catch (error) {
      $('pair-error').textContent = error.message;
    }
  });

  $('unpair').addEventListener('click', () => {
    localStorage.removeItem(TOKEN_KEY);
    if (socket) socket.close();
    show('pair');
  });

  // ---- connection ----
  function connect() {
    const token = localStorage.getItem(TOKEN_KEY);
    if (!token) { show('pair'); return; }
    show('remote');
    $('status').textContent = 'Connecting…';
    const url = (location.protocol === 'https:' ? 'wss://' : 'ws://') + location.host + '/remote/ws';
    const ws = new WebSocket(url);
    socket = ws;
    ws.addEventListener('open', () => {
      send('remote.hello', { token }).then(result => {
        retry = 0;
        allowed = new Set(result.commands || []);
        $('status').textContent = result.device ? result.device.name : 'Connected';
      }, error => {
        // -32010: the phone is not paired (any more).
        if (error.code === -32010) { localStorage.removeItem(TOKEN_KEY); show('pair'); $('pair-error').textContent = error.message; }
        else $('status').textContent = error.message;
      });
    });
    ws.addEventListener('message', event => receive(JSON.parse(event.data)));
    ws.addEventListener('close', () => {
      for (const [, waiter] of pending) waiter.reject({ code: -1, message: 'Disconnected.' });
      pending.clear();
      if (socket !== ws) return;
      socket = null;
      if (!localStorage.getItem(TOKEN_KEY)) return;
      $('status').textContent = 'Disconnected – retrying…';
      setTimeout(connect, Math.min(10000, 500 * 2 ** retry++));
    });
  }

  function send(method, params) {
    return new Promise((resolve, reject) => {
      if (!socket || socket.readyState !== WebSocket.OPEN) { reject({ code: -1, message: 'Not connected.' }); return; }
      const id = nextId++;
      pending.set(id, { resolve, reject });
      socket.send(JSON.stringify({ jsonrpc: '2.0', id, method, params: params || {} }));
    });
  }

  function command(method, params) {
    send(method, params).catch(error => { $('status').textContent = error.message; });
  }

  function receive(message) {
    if (message.id !== undefined && message.id !== null && pending.has(message.id)) {
      const waiter = pending.get(message.id);
      pending.delete(message.id);
      if (message.error) waiter.reject(message.error); else waiter.resolve(message.result);
      return;
    }
    if (message.error && message.id === null) {
      if (message.error.code === -32010) { localStorage.removeItem(TOKEN_KEY); show('pair'); $('pair-error').textContent = message.error.message; }
      return;
    }
    switch (message.method) {
      case 'remote.state': state = message.params; renderState(); break;
      case 'remote.channel': channel = message.params.track; renderChannel(); break;
      case 'remote.markers': renderMarkers(message.params.items || []); break;
    }
  }

  // ---- state ----
  function renderState() {
    if (!state || !state.project) { $('project').textContent = 'No project'; return; }
    $('project').textContent = state.project.name || 'Untitled';
    $('position').textContent = `${state.bar}.${state.beatInBar}.${state.sixteenth}`;
    $('tempo').textContent = `${state.tempo} BPM · ${state.numerator}/${state.denominator}`;
    $('play').classList.toggle('on', !!state.playing);
    $('record').classList.toggle('on', !!state.recording);
    $('loop').classList.toggle('on', !!state.loop);
    $('metronome').classList.toggle('on', !!state.metronome);
    $('undo').disabled = !state.canUndo;
    $('redo').disabled = !state.canRedo;
    $('arm').classList.toggle('on', !!(state.track && state.track.armed));
    $('arm').disabled = !(state.track && state.track.armable);
    const meter = state.meter;
    const peak = meter ? Math.max(meter.peakL, meter.peakR) : -90;
    $('meter-bar').style.width = Math.max(0, Math.min(100, (peak + 60) / 66 * 100)) + '%';
  }

  let dragging = false;
  function renderChannel() {
    $('channel').hidden = !channel;
    $('track-name').textContent = channel ? channel.name : 'No track selected';
    if (!channel) return;
    if (!dragging) {
      $('volume').min = channel.minDb; $('volume').max = channel.maxDb;
      $('volume').value = channel.volumeDb;
      $('pan').value = channel.pan;
    }
    $('volume-text').textContent = channel.volumeDb <= channel.minDb ? '−∞ dB' : `${channel.volumeDb.toFixed(1)} dB`;
    $('pan-text').textContent = channel.pan === 0 ? 'C' : channel.pan < 0 ? `${Math.round(-channel.pan * 100)} L` : `${Math.round(channel.pan * 100)} R`;
    $('mute').classList.toggle('on', !!channel.mute);
    $('solo').classList.toggle('on', !!channel.solo);
  }

  function renderMarkers(items) {
    const list = $('markers');
    list.replaceChildren(...items.map(marker => {
      const item = document.createElement('li');
      const button = document.createElement('button');
      button.textContent = `${marker.position}  ${marker.name}`;
      button.addEventListener('click', () => command('marker.locate', { id: marker.id }));
      item.append(button);
      return item;
    }));
  }

  // ---- controls ----
  for (const button of document.querySelectorAll('button[data-command]'))
    button.addEventListener('click', () => command(button.dataset.command, {}));

  $('mute').addEventListener('click', () => channel && command('track.setMute', { trackId: channel.id, mute: !channel.mute }));
  $('solo').addEventListener('click', () => channel && command('track.setSolo', { trackId: channel.id, solo: !channel.solo }));

  // A drag is one gesture: begin on press, the values while moving, end on release.
  function fader(input, label, apply) {
    let last = 0;
    input.addEventListener('pointerdown', () => { dragging = true; command('remote.gesture', { begin: true, label }); });
    input.addEventListener('input', () => {
      const now = Date.now();
      if (now - last < 40 || !channel) return;
      last = now;
      apply(Number(input.value));
    });
    const end = () => {
      if (!dragging) return;
      dragging = false;
      if (channel) apply(Number(input.value));
      command('remote.gesture', { begin: false });
    };
    input.addEventListener('pointerup', end);
    input.addEventListener('pointercancel', end);
    input.addEventListener('change', end);
  }
  fader($('volume'), 'Volume', value => command('track.setVolume', { trackId: channel.id, db: value }));
  fader($('pan'), 'Pan', value => command('track.setPan', { trackId: channel.id, pan: value }));

  connect();
})();
