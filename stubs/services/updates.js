// Stand-in for the site Staðr's published builds look for new versions on (the feed a build names
// with -p:UpdateFeed=…, read by DesktopAppUpdater in 001_Ralnelor/src/Ralnelor/Updates), on this machine:
// - GET /updates/feed.json: the feed, made from the builds in the folder below:
//   { "releases": [ { "version": "1.2.0", "channel": "stable",
//                     "downloads": { "linux-x64": "stable/Ralnelor-1.2.0-linux-x64.tar.gz" } } ] }
// - GET /updates/<channel>/<file>: a build, as DesktopAppUpdater downloads it;
// - GET /updates/: the download page (a list of the builds).
// The builds are real ones of this project, published with a higher version (see the README), put in
// builds/<channel>/Ralnelor-<version>-<runtime>.tar.gz (or .exe) beside this file, or in $STADR_BUILDS.
// Nothing is kept in git. STADR_UPDATES_SLOW=1 sends the builds slowly, to watch the progress and cancel.
'use strict';
const fs = require('fs');
const path = require('path');

const folder = process.env.STADR_BUILDS || path.join(__dirname, 'builds');
const named = /^Ralnelor-(\d+\.\d+\.\d+(?:-[0-9A-Za-z.]+)?)-([a-z]+-[a-z0-9]+)\.(tar\.gz|exe)$/;

function builds() {
  const channels = fs.existsSync(folder) ? fs.readdirSync(folder, { withFileTypes: true }).filter(d => d.isDirectory()) : [];
  return channels.flatMap(channel => fs.readdirSync(path.join(folder, channel.name))
    .map(file => [file, named.exec(file)]).filter(([, m]) => m)
    .map(([file, m]) => ({ channel: channel.name, version: m[1], runtime: m[2], file: `${channel.name}/${file}` })));
}

function feed() {
  const releases = new Map();
  for (const b of builds()) {
    const key = `${b.channel} ${b.version}`;
    if (!releases.has(key)) releases.set(key, { version: b.version, channel: b.channel, downloads: {} });
    releases.get(key).downloads[b.runtime] = b.file;
  }
  return { releases: [...releases.values()] };
}

function send(res, file) {
  const size = fs.statSync(file).size;
  res.writeHead(200, { 'Content-Type': 'application/octet-stream', 'Content-Length': size });
  const stream = fs.createReadStream(file, { highWaterMark: 256 * 1024 });
  if (process.env.STADR_UPDATES_SLOW) {
    stream.on('data', chunk => { stream.pause(); res.write(chunk); setTimeout(() => stream.resume(), 150); });
    stream.on('end', () => res.end());
  } else {
    stream.pipe(res);
  }
}

exports.handle = async (req, res, url) => {
  if (req.method !== 'GET' || !url.pathname.startsWith('/updates/')) return false;
  const rest = decodeURIComponent(url.pathname.slice('/updates/'.length));
  if (rest === 'feed.json') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify(feed(), null, 2));
    return true;
  }
  if (rest === '') {
    const items = builds().map(b => `<li><a href="${b.file}">Staðr ${b.version} (${b.channel}, ${b.runtime})</a></li>`);
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end(`<!doctype html><title>Download Staðr</title><h1>Download Staðr</h1><ul>${items.join('')}</ul>`);
    return true;
  }
  const build = builds().find(b => b.file === rest);
  if (!build) return false;
  send(res, path.join(folder, build.file));
  return true;
};
