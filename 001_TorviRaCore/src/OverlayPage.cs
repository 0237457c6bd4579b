/*
 * Holds a small overlay as three strings: an HTML page that loads overlay.css and overlay.js
 * relative to itself, plus stylesheet and script text. The script fetches data.json with caching
 * disabled, and after each attempt, whether it worked or failed, waits one second before the next.
 * When the data is not available or not flying, or the fetch or JSON parse throws, the whole bar
 * is hidden. Each value appears only when its field is present and not null, and the bar stays
 * hidden if none does. Numbers use en-GB digit grouping, heading is zero-padded to three digits,
 * climbs get a leading plus, and flight minutes split into hours and two-digit minutes, so 125
 * reads 2h 05m.
 */
namespace TorviRa.Core;

// The stream transparency source: an OBS browser source pointed at this page
// with Custom CSS transparent shows only the values, over whatever the game
// and ATC are rendering behind it.
public static class OverlayPage
{
    /// <summary>
    /// The main box and every value row start hidden, so nothing is visible before the first
    /// successful read. Each dd id is the one the script writes to, and the script toggles the
    /// hidden attribute on that dd's parent div, so the label and the value appear or vanish
    /// together.
    /// </summary>
    public const string Html = """
        <!doctype html>
        <html lang="en">
        <head>
        <meta charset="utf-8">
        <title>Flight overlay</title>
        <link rel="stylesheet" href="overlay.css">
        <script src="overlay.js" defer></script>
        </head>
        <body>
        <main class="overlay" id="overlay" hidden>
          <dl class="values">
            <div class="value flight" hidden><dt>Flight</dt><dd id="flight"></dd></div>
            <div class="value route" hidden><dt>Route</dt><dd id="route"></dd></div>
            <div class="value aircraft" hidden><dt>Aircraft</dt><dd id="aircraft"></dd></div>
            <div class="value phase" hidden><dt>Phase</dt><dd id="phase"></dd></div>
            <div class="value altitude" hidden><dt>Altitude</dt><dd id="altitude"></dd></div>
            <div class="value ground-speed" hidden><dt>Ground speed</dt><dd id="ground-speed"></dd></div>
            <div class="value airspeed" hidden><dt>Airspeed</dt><dd id="airspeed"></dd></div>
            <div class="value heading" hidden><dt>Heading</dt><dd id="heading"></dd></div>
            <div class="value vertical-speed" hidden><dt>Vertical speed</dt><dd id="vertical-speed"></dd></div>
            <div class="value flight-time" hidden><dt>Flight time</dt><dd id="flight-time"></dd></div>
            <div class="value landing" hidden><dt>Landing</dt><dd id="landing"></dd></div>
          </dl>
        </main>
        </body>
        </html>
        """;

    /// <summary>
    /// At 1vw the font is 12.8px on a 1280 wide source and 19.2px on a 1920 wide one, both inside
    /// the 9 to 24px clamp. The page and body stay transparent, so only the 92% opaque bar covers
    /// the scene. Hidden values take no room in the flex row, and space-between spreads the
    /// remaining ones across the full width. The nowrap setting keeps every value on one line, and
    /// tabular numerals keep changing figures from shifting their neighbours.
    /// </summary>
    public const string Css = """
        :root { color-scheme: dark; }
        html, body { margin: 0; background: transparent; }
        /* Sized from the source's width, so the bar fits a 1280 or 1920 wide canvas alike. */
        body { font: 500 clamp(9px, 1vw, 24px)/1.25 "Segoe UI", system-ui, sans-serif; color: #d7e1ea; }
        .overlay { box-sizing: border-box; width: 100%; padding: .5em 1.2em; border-bottom: 3px solid #8dbee9; background: rgba(13, 26, 58, .92); }
        .overlay[hidden] { display: none; }
        .values { display: flex; justify-content: space-between; gap: 1.1em; margin: 0; white-space: nowrap; }
        .value { margin: 0; }
        .value[hidden] { display: none; }
        dt { font-size: .68em; font-weight: 600; letter-spacing: .04em; text-transform: uppercase; color: #adcdea; }
        dd { margin: 0; font-size: 1.2em; font-weight: 600; font-variant-numeric: tabular-nums; color: #fff; }
        .phase dd { text-transform: capitalize; }
        .flight dd { color: #8dbee9; }
        /* The only item whose length varies much, so it gives way on a narrow canvas. */
        .aircraft { min-width: 0; }
        .aircraft dd { overflow: hidden; text-overflow: ellipsis; }
        """;

    // Anything data.json leaves out is left out of the bar too.
    public const string Js = """
        (function () {
          'use strict';
          var box = document.getElementById('overlay');
          function number(value) { return value.toLocaleString('en-GB'); }
          function pad(value, size) { var text = String(value); while (text.length < size) { text = '0' + text; } return text; }
          // Anything the data leaves out, the bar leaves out too.
          function set(id, text) {
            var value = document.getElementById(id);
            value.parentNode.hidden = text === null;
            value.textContent = text === null ? '' : text;
            return text !== null;
          }
          function has(value) { return value !== undefined && value !== null; }
          function show(data) {
            if (!data.available || !data.flying) {
              box.hidden = true;
              return;
            }
            var shown = [
              set('flight', has(data.flight) ? data.flight : null),
              set('route', has(data.from) ? data.from + ' → ' + data.to : null),
              set('aircraft', has(data.aircraft) ? data.aircraft : null),
              set('phase', has(data.phase) ? data.phase : null),
              set('altitude', has(data.altitude_ft) ? number(data.altitude_ft) + ' ft' : null),
              set('ground-speed', has(data.speed_kt) ? number(data.speed_kt) + ' kt' : null),
              set('airspeed', has(data.airspeed_kt) ? number(data.airspeed_kt) + ' kt' : null),
              set('heading', has(data.heading) ? pad(data.heading, 3) + '°' : null),
              set('vertical-speed', has(data.vertical_fpm) ? (data.vertical_fpm > 0 ? '+' : '') + number(data.vertical_fpm) + ' fpm' : null),
              set('flight-time', has(data.flight_minutes) ? Math.floor(data.flight_minutes / 60) + 'h ' + pad(data.flight_minutes % 60, 2) + 'm' : null),
              set('landing', has(data.landing_fpm) ? number(data.landing_fpm) + ' fpm' : null)
            ];
            box.hidden = shown.indexOf(true) < 0;
          }
          function tick() {
            fetch('data.json', { cache: 'no-store' })
              .then(function (response) { return response.json(); })
              .then(show)
              .catch(function () { box.hidden = true; })
              .then(function () { setTimeout(tick, 1000); });
          }
          tick();
        })();
        """;
}
