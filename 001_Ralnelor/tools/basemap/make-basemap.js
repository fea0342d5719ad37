// Builds Assets/Maps/basemap.bin, the world map Staðr draws when online maps are off
// (read by BaseMap.Read in 002_RalnelorCore/src/Ralnelor.Core/Geo/BaseMap.cs), from Natural Earth's
// 1:110m land and countries as npm's world-atlas packs them. Natural Earth is public domain.
//   cd 001_Ralnelor/tools/basemap && npm ci && node make-basemap.js
// The format: "AEMP", version 1, the number of categories, then per category its kind
// (0 land, 1 lakes, 2 borders) and varint count of shapes; a shape is a varint count of rings,
// a ring a varint count of points, each point the zigzag varint steps of latitude then
// longitude in hundredths of a degree from the ring's previous point.
'use strict';
const fs = require('fs');
const path = require('path');
const { feature, mesh } = require('topojson-client');

const countries = require('world-atlas/countries-110m.json');
const land = require('world-atlas/land-110m.json');

// Polygons: each polygon one shape, its outline then its holes. Lines: each line one shape.
const polygons = geometry =>
  geometry.type === 'Polygon' ? [geometry.coordinates] : geometry.type === 'MultiPolygon' ? geometry.coordinates : [];
const lines = geometry =>
  geometry.type === 'LineString' ? [[geometry.coordinates]] : geometry.coordinates.map(line => [line]);

// A ring across the antimeridian jumps from 180 to -180, which drawn flat crosses the whole world:
// it is made continuous (past 180) and a copy is shifted a world to the other side. A ring round a
// pole (Antarctica) does not come back to where it started and is left as it is.
function unwrapped(ring) {
  const out = [];
  let shift = 0;
  for (const [lng, lat] of ring) {
    const step = out.length ? lng + shift - out[out.length - 1][0] : 0;
    shift += step > 180 ? -360 : step < -180 ? 360 : 0;
    out.push([lng + shift, lat]);
  }
  if (shift !== 0) return [ring];
  // The ring is kept on the side where most of it lies, with its holes.
  const [west, east] = [Math.min(...out.map(p => p[0])), Math.max(...out.map(p => p[0]))];
  const back = (west + east) / 2 > 180 ? -360 : (west + east) / 2 < -180 ? 360 : 0;
  const kept = out.map(([x, y]) => [x + back, y]);
  if (west + back >= -180 && east + back <= 180) return [kept];
  return [kept, kept.map(([x, y]) => [x + (east + back > 180 ? -360 : 360), y])];
}
const across = ([outer, ...holes]) => unwrapped(outer).map((ring, i) => (i === 0 ? [ring, ...holes] : [ring]));

const landShapes = feature(land, land.objects.land).features.flatMap(f => polygons(f.geometry)).flatMap(across);
// Natural Earth's 1:110m data as world-atlas has it carries no lakes; the category is written empty.
const lakeShapes = [];
const borderShapes = lines(mesh(countries, countries.objects.countries, (a, b) => a !== b));

const bytes = [];
const varint = value => {
  while (value >= 0x80) {
    bytes.push((value & 0x7f) | 0x80);
    value = Math.floor(value / 128);
  }
  bytes.push(value);
};
const zigzag = value => (value < 0 ? -2 * value - 1 : 2 * value);

function ring(points, least) {
  const rounded = [];
  for (const [lng, lat] of points) {
    const point = [Math.round(lat * 100), Math.round(lng * 100)];
    const last = rounded[rounded.length - 1];
    if (!last || last[0] !== point[0] || last[1] !== point[1]) rounded.push(point);
  }
  return rounded.length >= least ? rounded : null;
}

function category(kind, shapes, least) {
  const kept = shapes
    .map(rings => rings.map(r => ring(r, least)).filter(Boolean))
    .filter(rings => rings.length > 0);
  bytes.push(kind);
  varint(kept.length);
  for (const rings of kept) {
    varint(rings.length);
    for (const points of rings) {
      varint(points.length);
      let [lat, lng] = [0, 0];
      for (const [y, x] of points) {
        varint(zigzag(y - lat));
        varint(zigzag(x - lng));
        [lat, lng] = [y, x];
      }
    }
  }
  return kept.length;
}

bytes.push(...Buffer.from('AEMP', 'ascii'), 1, 3);
const counts = [category(0, landShapes, 3), category(1, lakeShapes, 3), category(2, borderShapes, 2)];

const out = path.join(__dirname, '..', '..', 'Assets', 'Maps', 'basemap.bin');
fs.mkdirSync(path.dirname(out), { recursive: true });
fs.writeFileSync(out, Buffer.from(bytes));
console.log(`${out}: ${bytes.length} bytes; land ${counts[0]}, lakes ${counts[1]}, borders ${counts[2]} shapes`);
