#!/usr/bin/env python3
"""Writes the sample files that the Windows --smoke-test checks read beside the program
(samples/raster-punti/ingressi and samples/matematica-docx). Run from this folder: python3 make-samples.py"""
import os
base = os.path.dirname(os.path.abspath(__file__))
import zipfile
W='http://schemas.openxmlformats.org/wordprocessingml/2006/main'; M='http://schemas.openxmlformats.org/officeDocument/2006/math'
def run(t): return f'<w:r><w:t xml:space="preserve">{t}</w:t></w:r>'
def mr(t): return f'<m:r><m:t>{t}</m:t></m:r>'
def omath(x): return f'<m:oMath>{x}</m:oMath>'
def para(*parts): return '<w:p>'+''.join(parts)+'</w:p>'
def docx(path, body):
    doc=f'<?xml version="1.0" encoding="UTF-8" standalone="yes"?><w:document xmlns:w="{W}" xmlns:m="{M}"><w:body>{body}<w:sectPr/></w:body></w:document>'
    ct='<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/></Types>'
    rels='<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/></Relationships>'
    with zipfile.ZipFile(path,'w',zipfile.ZIP_DEFLATED) as z:
        for name,data in [('[Content_Types].xml',ct),('_rels/.rels',rels),('word/document.xml',doc)]:
            zi=zipfile.ZipInfo(name,(2024,1,1,0,0,0)); zi.compress_type=zipfile.ZIP_DEFLATED; z.writestr(zi,data)
out = base + '/matematica-docx'
os.makedirs(out, exist_ok=True)
# Scheda-matematica: four formulas, one per paragraph, the first paragraph holding exactly one.
docx(out+'/Scheda-matematica.docx',
  para(run('Somma: '), omath(mr('x+1')), run('.'))
 +para(run('Frazione: '), omath('<m:f><m:num>'+mr('1')+'</m:num><m:den>'+mr('2')+'</m:den></m:f>'))
 +para(run('Potenza: '), omath('<m:sSup><m:e>'+mr('x')+'</m:e><m:sup>'+mr('2')+'</m:sup></m:sSup>'))
 +para(run('Radice: '), omath('<m:rad><m:radPr><m:degHide m:val="1"/></m:radPr><m:deg/><m:e>'+mr('2')+'</m:e></m:rad>')))
# Formula-da-rivedere: a ready formula and a summation whose structure holds an element outside the
# supported subset, left to review.
docx(out+'/Formula-da-rivedere.docx',
  para(run('Pronta: '), omath(mr('x+1')))
 +para(run('Da rivedere: '), omath('<m:nary><m:naryPr><m:chr m:val="∑"/><m:supHide m:val="1"/></m:naryPr><m:sub>'+mr('i=1')+'</m:sub><m:sup/><m:e>'+mr('i')+'</m:e><m:ctrlPr/></m:nary>')))

# Raster samples for the tactile image checks: a 2 x 3 picture, black on the left column and white
# on the right, whose bottom row differs by format. PNG: RGBA with the bottom-left black pixel
# fully transparent (it reads as white paper), 8-bit grey, palette and 16-bit grey; JPEG (cjpeg
# from libjpeg-turbo-progs, quality 100, no subsampling): baseline and progressive colour without
# transparency (bottom row black-black), and grey with the bottom-left white.
import struct, subprocess, zlib
def chunk(t, d): return struct.pack('>I', len(d)) + t + d + struct.pack('>I', zlib.crc32(t + d) & 0xffffffff)
def png(w, h, ctype, depth, rows, plte=None):
    data = b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', w, h, depth, ctype, 0, 0, 0))
    if plte: data += chunk(b'PLTE', plte)
    return data + chunk(b'IDAT', zlib.compress(b''.join(b'\x00' + r for r in rows), 9)) + chunk(b'IEND', b'')
B, W = 0, 255
raster = base + '/raster-punti/ingressi'
os.makedirs(raster, exist_ok=True)
rgba = lambda v, a=255: bytes([v, v, v, a])
grey = [[B, W], [B, W], [W, B]]
open(raster + '/Campione.png', 'wb').write(png(2, 3, 6, 8, [rgba(B) + rgba(W), rgba(B) + rgba(W), rgba(B, 0) + rgba(B)]))
open(raster + '/Grigio.png', 'wb').write(png(2, 3, 0, 8, [bytes(r) for r in grey]))
open(raster + '/Grigio16.png', 'wb').write(png(2, 3, 0, 16, [b''.join(struct.pack('>H', v * 257) for v in r) for r in grey]))
open(raster + '/Tavolozza.png', 'wb').write(png(2, 3, 3, 8, [bytes(0 if v == B else 1 for v in r) for r in grey], plte=bytes([0, 0, 0, 255, 255, 255])))
colour = b'P6\n2 3\n255\n' + bytes(c for v in [B, W, B, W, B, B] for c in (v, v, v))
for name, options, source in [('Campione.jpg', ['-baseline'], colour), ('Progressivo.jpg', ['-progressive'], colour),
                              ('Grigio.jpg', ['-grayscale'], b'P5\n2 3\n255\n' + bytes([B, W, B, W, W, B]))]:
    open(raster + '/' + name, 'wb').write(subprocess.run(['cjpeg', '-quality', '100', '-sample', '1x1', *options], input=source, capture_output=True, check=True).stdout)
