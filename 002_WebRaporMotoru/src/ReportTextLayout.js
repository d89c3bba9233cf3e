// Text layout for report text objects, run inside the measuring page (ReportBandMeasurer.TextAsync).
// Geometry is in millimetres, the SVG user unit, and font sizes in points. Text is measured on a
// canvas at 2048 px per em, the size ReportSvgText draws at before it scales down, with the faces
// the page has loaded (ReportSans and the report's own fonts).
// The request: { text, width, height, wordWrap, runs, paragraphs, rich, font }. The result is a
// PreparedTextLayout: { requiredHeight, lines: [{ text, x, y, width, top, height, spans }], fontScale }.
// y is the baseline, top and height the line box; spans are null for plain text, which is drawn in
// the object's own style.

const MM_PER_PT = 25.4 / 72;
const DESIGN_SIZE = 2048;
// Word's list indent (397 twips), so a marker and its hanging text stand as they do in Word.
const LIST_INDENT = 397 * 25.4 / 1440;
const TOLERANCE = 0.01;
const SHRINK_STEPS = 10;

export function layoutText(request) {
  const options = request.rich || {};
  const frame = textFrame(request, options.rotation);
  const measurer = createMeasurer(request.font.family || 'ReportSans');
  const arrangeAt = scale => arrange(request, frame, options, measurer, scale);
  let layout = arrangeAt(1);
  const minScale = Math.min(1, (options.minFontSizePt || 4) / request.font.sizePt);
  if (!options.shrinkToFit || minScale >= 1 || fits(layout, frame)) return layout;
  // The largest scale, down to the minimum font size, at which every line fits the frame.
  let low = minScale, high = 1;
  layout = arrangeAt(round(low, 4));
  if (!fits(layout, frame)) return layout;
  for (let step = 0; step < SHRINK_STEPS; step++) {
    const middle = round((low + high) / 2, 4);
    if (middle <= low || middle >= high) break;
    const candidate = arrangeAt(middle);
    if (fits(candidate, frame)) { low = middle; layout = candidate; } else high = middle;
  }
  return layout;
}

// The frame the lines are set in: 90 and 270 swap width and height, and every rotation turns the
// padding with it (as ReportTextOptions.Frame does).
function textFrame(request, rotation) {
  const p = request.font.padding || { left: 0, top: 0, right: 0, bottom: 0 };
  switch (rotation) {
    case 90: return { width: request.height, height: request.width, left: p.top, top: p.right, right: p.bottom, bottom: p.left };
    case 270: return { width: request.height, height: request.width, left: p.bottom, top: p.left, right: p.top, bottom: p.right };
    case 180: return { width: request.width, height: request.height, left: p.right, top: p.bottom, right: p.left, bottom: p.top };
    default: return { width: request.width, height: request.height, left: p.left, top: p.top, right: p.right, bottom: p.bottom };
  }
}

function fits(layout, frame) {
  return layout.requiredHeight <= frame.height + TOLERANCE && layout.lines.every(line =>
    line.x >= frame.left - TOLERANCE && line.x + line.width <= frame.width - frame.right + TOLERANCE);
}

// Font sizes and letter spacing at a scale, rounded as ReportTextOptions.Fitted rounds them.
function arrange(request, frame, options, measurer, scale) {
  const font = request.font;
  const size = points => scale === 1 ? Number(points) : round(points * scale, 2);
  const spacingPt = scale === 1 ? Number(options.letterSpacingPt || 0) : round((options.letterSpacingPt || 0) * scale, 3);
  const base = { fontSizePt: size(font.sizePt), bold: !!font.bold, italic: !!font.italic, color: font.color, underline: false, strike: false, link: null };
  const style = run => ({
    fontSizePt: size(run.fontSizePt), bold: !!run.bold, italic: !!run.italic, color: run.color,
    underline: !!run.underline, strike: !!run.strike, link: run.link ?? null
  });
  const plain = !request.paragraphs && !request.runs;
  const paragraphs = request.paragraphs
    ? request.paragraphs.map(paragraph => ({ kind: paragraph.kind, alignment: paragraph.alignment, runs: paragraph.runs.map(run => ({ text: run.content, style: style(run) })) }))
    : [{ kind: 'Paragraph', alignment: font.alignment, runs: request.runs ? request.runs.map(run => ({ text: run.content, style: style(run) })) : [{ text: request.text, style: base }] }];
  const settings = {
    measurer, spacingPt, lineHeight: Number(font.lineHeight || 1.2),
    inner: frame.width - frame.left - frame.right,
    wrap: request.wordWrap !== false, characters: options.wrap === 'Character',
    firstLineIndent: Number(options.firstLineIndent || 0)
  };
  const lines = [];
  // Numbered paragraphs share one counter and any other kind resets it (ReportRichText.Marker).
  let number = 0;
  if (paragraphs.some(paragraph => paragraph.runs.some(run => run.text))) {
    for (const paragraph of paragraphs) {
      const marker = paragraph.kind === 'Numbered' ? `${++number}.` : (number = 0, paragraph.kind === 'Bullet' ? '\u2022' : null);
      lines.push(...breakParagraph(paragraph, marker, paragraph.runs.length ? paragraph.runs[0].style : base, frame, settings));
    }
  }
  const content = lines.reduce((sum, line) => sum + line.height, 0);
  const free = frame.height - frame.top - frame.bottom - content;
  let top = frame.top + Math.max(0, free * ({ Middle: 0.5, Bottom: 1 }[font.verticalAlignment] || 0));
  return {
    requiredHeight: round(frame.top + content + frame.bottom, 4),
    lines: lines.map(line => {
      const result = {
        text: line.text, x: round(line.x, 4), y: round(top + line.ascent, 4), width: round(line.width, 4),
        top: round(top, 4), height: round(line.height, 4),
        spans: plain ? null : line.spans.map(span => ({ ...span.style, text: span.text, x: round(span.x, 4) }))
      };
      top += line.height;
      return result;
    }),
    fontScale: scale
  };
}

// One paragraph into lines: unbreakable segments (a word with the spaces after it), laid greedily.
function breakParagraph(paragraph, marker, markerStyle, frame, settings) {
  const queue = segmentsOf(paragraph, settings.characters);
  const lines = [];
  const indent = marker === null ? 0 : LIST_INDENT;
  let line = null, first = true;
  const open = style => {
    line = { segments: [], width: 0, hanging: 0, style, first };
    line.available = settings.inner - indent - (first && marker === null ? settings.firstLineIndent : 0);
  };
  const close = () => { lines.push(placeLine(line, paragraph.alignment, marker, markerStyle, frame, indent, settings)); first = false; };
  open(markerStyle);
  while (queue.length) {
    const segment = queue.shift();
    if (segment.hard) { close(); open(segment.style); continue; }
    const word = segment.word.reduce((sum, piece) => sum + settings.measurer.width(piece.text, piece.style, settings.spacingPt), 0);
    const spaces = segment.spaces.reduce((sum, piece) => sum + settings.measurer.width(piece.text, piece.style, settings.spacingPt), 0);
    if (settings.wrap && line.segments.length && line.width + line.hanging + word > line.available + TOLERANCE) {
      close();
      open(markerStyle);
    }
    // A word wider than a whole line breaks between its characters.
    if (settings.wrap && !line.segments.length && word > line.available + TOLERANCE && graphemes(segment.word).length > 1) {
      queue.unshift(...characterSegments(segment));
      continue;
    }
    line.segments.push(segment);
    line.width += line.hanging + word;
    line.hanging = spaces;
  }
  close();
  return lines;
}

// Segments of a paragraph. A break may fall after spaces, after a letter's hyphen, before any
// character when wrapping by character, and must fall at each '\n'.
function segmentsOf(paragraph, characters) {
  const segments = [];
  let current = null;
  const flush = () => { if (current) segments.push(current); current = null; };
  for (const run of paragraph.runs) {
    const tokens = String(run.text || '').replace(/\r\n?/g, '\n').match(/\n|[ \t]+|[^ \t\n]+/g) || [];
    for (const token of tokens) {
      if (token === '\n') {
        flush();
        segments.push({ hard: true, style: run.style });
      } else if (token[0] === ' ' || token[0] === '\t') {
        current ??= { word: [], spaces: [] };
        current.spaces.push({ text: token, style: run.style });
      } else {
        const parts = characters ? graphemes([{ text: token }]) : token.split(/(?<=\p{L}-)/u);
        parts.forEach((part, index) => {
          if (current && (current.spaces.length || ((characters || index > 0) && current.word.length))) flush();
          current ??= { word: [], spaces: [] };
          current.word.push({ text: part, style: run.style });
        });
      }
    }
  }
  flush();
  return segments;
}

function characterSegments(segment) {
  const segments = [];
  for (const piece of segment.word)
    for (const text of graphemes([piece]))
      segments.push({ word: [{ text, style: piece.style }], spaces: [] });
  segments[segments.length - 1].spaces = segment.spaces;
  return segments;
}

function graphemes(pieces) {
  const segmenter = new Intl.Segmenter(undefined, { granularity: 'grapheme' });
  return pieces.flatMap(piece => Array.from(segmenter.segment(piece.text), item => item.segment));
}

// A finished line: pieces of one style run together into spans, each measured whole; trailing
// spaces are dropped; the line is aligned inside its available width and its box is the tallest
// of its fonts at the line height (half the leading above, half below, as CSS sets it).
function placeLine(line, alignment, marker, markerStyle, frame, indent, settings) {
  const pieces = [];
  line.segments.forEach((segment, index) =>
    pieces.push(...segment.word, ...(index < line.segments.length - 1 ? segment.spaces : [])));
  const spans = [];
  for (const piece of pieces) {
    const last = spans[spans.length - 1];
    if (last && sameStyle(last.style, piece.style)) last.text += piece.text;
    else spans.push({ text: piece.text, style: piece.style });
  }
  let width = 0;
  for (const span of spans) {
    span.x = width;
    width += settings.measurer.width(span.text, span.style, settings.spacingPt);
  }
  const start = frame.left + indent + (line.first && marker === null ? settings.firstLineIndent : 0);
  const free = line.available - width;
  const x = start + (alignment === 'Center' ? free / 2 : alignment === 'Right' ? free : 0);
  spans.forEach(span => span.x += x);
  if (marker !== null && line.first)
    spans.unshift({ text: marker, x: x - indent, style: { ...markerStyle, underline: false, strike: false, link: null } });
  const styles = spans.length ? spans.map(span => span.style) : [line.style];
  let ascent = 0, descent = 0;
  for (const style of styles) {
    const size = style.fontSizePt * MM_PER_PT;
    const metrics = settings.measurer.metrics(style);
    const half = (size * settings.lineHeight - (metrics.ascent + metrics.descent) * size) / 2;
    ascent = Math.max(ascent, metrics.ascent * size + half);
    descent = Math.max(descent, metrics.descent * size + half);
  }
  const left = spans.length ? spans[0].x : x;
  return {
    text: marker !== null && line.first ? marker + ' ' + spans.slice(1).map(span => span.text).join('') : spans.map(span => span.text).join(''),
    x: left, width: spans.length ? x + width - left : 0,
    ascent, height: ascent + descent,
    spans
  };
}

function sameStyle(a, b) {
  return a.fontSizePt === b.fontSizePt && a.bold === b.bold && a.italic === b.italic && a.color === b.color &&
    a.underline === b.underline && a.strike === b.strike && a.link === b.link;
}

// Widths in millimetres, measured on one canvas at the design size with kerning on, with the
// letter spacing ReportSvgText adds after each character (ReportTextOptions.SpacingUnits).
function createMeasurer(family) {
  const canvas = globalThis.reportTextLayoutCanvas ??= document.createElement('canvas');
  const context = canvas.getContext('2d');
  const widths = new Map(), metrics = new Map();
  const use = (style, spacingPt) => {
    context.font = `${style.italic ? 'italic ' : ''}${style.bold ? 700 : 400} ${DESIGN_SIZE}px "${family}"`;
    context.fontKerning = 'normal';
    context.letterSpacing = spacingPt ? `${round(spacingPt * DESIGN_SIZE / style.fontSizePt, 4)}px` : '0px';
  };
  return {
    width(text, style, spacingPt) {
      if (!text) return 0;
      const key = `${style.bold}|${style.italic}|${style.fontSizePt}|${spacingPt}|${text}`;
      if (!widths.has(key)) {
        use(style, spacingPt);
        widths.set(key, context.measureText(text).width / DESIGN_SIZE * style.fontSizePt * MM_PER_PT);
      }
      return widths.get(key);
    },
    // Ascent and descent per em of a face.
    metrics(style) {
      const key = `${style.bold}|${style.italic}`;
      if (!metrics.has(key)) {
        use(style, 0);
        const measured = context.measureText('H');
        metrics.set(key, { ascent: measured.fontBoundingBoxAscent / DESIGN_SIZE, descent: measured.fontBoundingBoxDescent / DESIGN_SIZE });
      }
      return metrics.get(key);
    }
  };
}

function round(value, places) {
  const factor = 10 ** places;
  return Math.round(value * factor) / factor + 0;
}
