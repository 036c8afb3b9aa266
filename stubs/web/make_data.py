#!/usr/bin/env python3
"""Writes the web stand-in's try data into DATA_DIR/<host>/<path> (tiny, made here, never committed).

Usage: make_data.py DATA_DIR        (rewrites the try files; uploads and the R2 bucket's fetched files stay)
"""
import io
import json
import os
import random
import sys
import time
import zipfile

DATA = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(__file__), "data"))
RND = random.Random(7)


def put(rel, content):
    p = os.path.join(DATA, *rel.split("/"))
    os.makedirs(os.path.dirname(p), exist_ok=True)
    with open(p, "wb") as f:
        f.write(content.encode("utf-8") if isinstance(content, str) else content)


def noise(n):
    return bytes(RND.getrandbits(8) for _ in range(n))


def make_zip(entries, when=(2019, 3, 15, 0, 0, 0)):
    """entries: {name: bytes}. Stored (not deflated): the mirrors' rule wants zips of 64 KB and more."""
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_STORED) as z:
        for name, data in entries.items():
            info = zipfile.ZipInfo(name, date_time=when)
            z.writestr(info, data)
    return buf.getvalue()


# ---- greeting and weather -------------------------------------------------------------------
put("dalvavel.example/DALVAVEL/newver/smartmanager/greetings.txt",
    "# 시계 인사 글귀 (stand-in)\n오늘도 손님 가득한 하루 되세요.\n\n안전 운행이 최고입니다.\n")
put("api.open-meteo.com/v1/forecast.json",
    json.dumps({"latitude": 37.56, "longitude": 126.97, "timezone": "Asia/Seoul",
                "current": {"time": "2026-03-02T10:00", "temperature_2m": 7.6, "weather_code": 61, "is_day": 1}}))

# ---- EOL maps: list + zip on the first mirror (R2); the other mirrors answer 404 -------------
ver_line = "GN|1|2019.03|GNT-EOL-TRY|KR|GN|0|X|M190315|end\r\n".encode("cp949")
put("r2.object-store.example/eol/GiniEolTry.zip", make_zip({
    "SpeedNavi_GiNi/VersionInfo.ver": ver_line,
    "SpeedNavi_GiNi/Map/map01.dat": noise(80 * 1024),
    "SpeedNavi_GiNi/GiniNavi.exe": noise(4 * 1024),
}))
put("r2.object-store.example/eol/gini-eol.txt",
    "# memoryver\t지도버전\t날짜\t안내\t파일\n"
    "GNT-EOL-TRY\tM190315|2019.03\t20190315\t2019년 3월 최종판\tGiniEolTry.zip\n"
    "GNT-EOL-GONE\tM180101|2018.01\t20180101\t보관본 파일이 빠진 줄\tGiniEolGone.zip\n")

# ---- safe-driving release -------------------------------------------------------------------
put("dalvavel.example/DALVAVEL/newver/saferoad/current.txt",
    "title=아이나비 안전운행 구간 [3월]\nposted=2026-03-02\nfile=saferoad_20260301.zip\ndata=2026-03-01 00:00:00\n")
put("dalvavel.example/DALVAVEL/newver/saferoad/saferoad_20260301.zip", make_zip({
    "SafeCam.dat": b"SAFECAM 2026-03\n" + noise(512),
    "SectionCam.dat": b"SECTION 2026-03\n" + noise(512),
}, when=(2026, 3, 1, 0, 0, 0)))

# ---- T map Auto pages and their files (files on our R2 copy) ---------------------------------
tmap_files = {
    "SLink_QM6_Map_20240115.zip": "QM6 지도",
    "SLink_QM6_Firmware_20240110.zip": "QM6 펌웨어",
    "SLink_XM3_Map_20231120.zip": "XM3 지도",
}
for name in tmap_files:
    put("r2.mapfiles.example/tmap/" + name, make_zip({name[:-4] + "/data.bin": noise(2048)}))
put("www.tmapmobility.com/support/auto/renault/s-link/update.html", """<html><body>
<h2>S-Link QM6</h2>
<ul>
<li><a href="https://r2.mapfiles.example/tmap/SLink_QM6_Map_20240115.zip">QM6 지도</a> <span>2024.01.15</span></li>
<li><a href="https://r2.mapfiles.example/tmap/SLink_QM6_Firmware_20240110.zip">QM6 펌웨어</a> <span>2024.01.10</span></li>
</ul>
<h2>S-Link XM3</h2>
<ul>
<li><a href="https://r2.mapfiles.example/tmap/SLink_XM3_Map_20231120.zip">XM3 지도</a> <span>2023.11.20</span></li>
</ul>
</body></html>
""")

# ---- iNavi product photos, guide page, Samsung page -----------------------------------------
png = bytes.fromhex("89504e470d0a1a0a0000000d4948445200000001000000010806000000"
                    "1f15c4890000000d49444154789c6360000002000100ffff03000006000557bfabd40000000049454e44ae426082")
put("dl.mapfiles.example/inavi/photos/QXD3000.png", png)
put("dl.mapfiles.example/inavi/photos/FXD9000.png", png)
put("dl.mapfiles.example/inavi/photos/list.txt", "QXD3000.png\t%d\nFXD9000.png\t%d\n" % (len(png), len(png)))
put("dalvavel.example/DALVAVEL/newver/guide/update.htm",
    "<html><body><h1>업데이트 안내</h1><p>백업을 마친 뒤 [예] 를 눌러 계속합니다.</p></body></html>")
put("dalvavel.example/sshard.htm", "<html><body><h1>삼성자동차 업그레이드 (stand-in)</h1></body></html>")

# ---- Google Drive folder (folder id = directory name) ---------------------------------------
put("drive.google.com/folders/YOUR_FOLDER_ID/try-map.zip", make_zip({"TRY/map.dat": noise(70 * 1024)}))

# ---- Volkswagen: the maker's page (key: { pdf, down } as VolkswagenNaviService.LoadAsync reads it) and
# one try archive (Data/, Meta/) per group on navi.vwkr.co.kr ------------------------------------
vw = {"jetta": "MIB3_Meta_try.zip", "golf": "MIB3_37w_try.zip", "golf25": "MIB4_try.zip",
      "touareg": "Touareg_try.zip", "touareg_my24": "Touareg_MY24_try.zip"}


def tiny_pdf(title):
    """A one-page PDF that shows one line of text (ASCII)."""
    text = "BT /F1 18 Tf 72 720 Td (%s) Tj ET" % title
    objs = ["<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            "<< /Length %d >>\nstream\n%s\nendstream" % (len(text), text),
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"]
    out, offsets = "%PDF-1.4\n", []
    for i, o in enumerate(objs, 1):
        offsets.append(len(out))
        out += "%d 0 obj\n%s\nendobj\n" % (i, o)
    xref = len(out)
    out += "xref\n0 %d\n0000000000 65535 f \n" % (len(objs) + 1) + "".join("%010d 00000 n \n" % o for o in offsets)
    return out + "trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n" % (len(objs) + 1, xref)


entries = []
for key, name in vw.items():
    put("navi.vwkr.co.kr/try/%s.pdf" % key, tiny_pdf("Map update guide (stand-in): " + key))
    put("navi.vwkr.co.kr/try/" + name, make_zip({"Data/%s.dat" % key: noise(64 * 1024), "Meta/%s.meta" % key: noise(1024)}))
    entries.append('  %s: { pdf: "https://navi.vwkr.co.kr/try/%s.pdf", down: "https://navi.vwkr.co.kr/try/%s" }' % (key, key, name))
put("www.volkswagen.co.kr/app/locals/information/download/navigation.jsp",
    "<html><body><h1>내비게이션 지도 업데이트 (stand-in)</h1>\n<script>\nvar maps = {\n%s\n};\n</script></body></html>\n"
    % ",\n".join(entries))

# ---- the app's own installer (AppUpdateService; applying it stays Windows-only) -----------------
put("downloads.example/DalvavelSmartManagerSetup.exe", b"MZ" + noise(256 * 1024))

os.makedirs(os.path.join(DATA, "r2.mapfiles.example", "tmap"), exist_ok=True)
print("try data in", DATA)
