/*
 * The WebRTC peer of a remote session. The host window posts the frames of the shown display,
 * which are drawn to the canvas and sent as its stream; the offer and candidates go out to the
 * host, the answer and candidates come in. Input and the clipboard ride the data channel: a
 * message of type "clipboard" carries text, anything else is the engineer's input and goes to the
 * host unread, where it is checked.
 */
'use strict';

const host = window.chrome.webview;
const canvas = document.getElementById('screen');
const context = canvas.getContext('2d');
const stream = canvas.captureStream(5);
const share = document.getElementById('share');
let peer = null;
let channel = null;
let connection = 'connecting';

function send(message) { host.postMessage(message); }

function report() {
  send({ kind: 'state', connection, channelOpen: channel !== null && channel.readyState === 'open' });
}

function configuration(iceServers) {
  return {
    iceServers: iceServers.map(s => ({ urls: s.urls, username: s.username ?? undefined, credential: s.credential ?? undefined }))
  };
}

async function offer(options) {
  const description = await peer.createOffer(options);
  await peer.setLocalDescription(description);
  send({ kind: 'signal', type: 'offer', body: { type: description.type, sdp: description.sdp } });
}

async function start(iceServers) {
  peer = new RTCPeerConnection(configuration(iceServers));
  stream.getTracks().forEach(track => peer.addTrack(track, stream));
  channel = peer.createDataChannel('control', { ordered: true });
  channel.onopen = report;
  channel.onclose = report;
  channel.onmessage = event => {
    let message;
    try { message = JSON.parse(event.data); } catch { return; }
    if (message && message.type === 'clipboard') send({ kind: 'clipboard', text: String(message.text ?? '') });
    else send({ kind: 'input', event: message });
  };
  peer.onicecandidate = event => {
    if (event.candidate) send({ kind: 'signal', type: 'candidate', body: event.candidate.toJSON() });
  };
  peer.onconnectionstatechange = () => {
    connection = { connected: 'connected', disconnected: 'lost', failed: 'lost' }[peer.connectionState] ?? 'connecting';
    report();
  };
  await offer();
}

async function signal(type, body) {
  if (type === 'answer') await peer.setRemoteDescription(body);
  else if (type === 'candidate') await peer.addIceCandidate(body);
}

function draw(frame) {
  const image = new Image();
  image.onload = () => {
    if (canvas.width !== frame.width || canvas.height !== frame.height) {
      canvas.width = frame.width;
      canvas.height = frame.height;
    }
    context.drawImage(image, 0, 0);
  };
  image.src = frame.data;
}

host.addEventListener('message', async event => {
  const message = event.data;
  try {
    switch (message.kind) {
      case 'start': await start(message.iceServers); break;
      case 'restartIce':
        peer.setConfiguration(configuration(message.iceServers));
        await offer({ iceRestart: true });
        break;
      case 'signal': await signal(message.type, message.body); break;
      case 'clipboard':
        if (channel && channel.readyState === 'open') channel.send(JSON.stringify({ type: 'clipboard', text: message.text }));
        break;
      case 'frame': draw(message); break;
    }
  } catch (error) {
    send({ kind: 'failed', reason: String(error && error.name || error) });
  }
});

share.addEventListener('change', () => send({ kind: 'clipboardShared', shared: share.checked }));
send({ kind: 'ready' });
report();
