#!/usr/bin/env python3
"""Stand-in for the music sites Elteren's Online and Metadata classes talk to (they can't be reached here).

One HTTP server on 127.0.0.1 answers, from the few songs below, the same requests the app sends:
  QQ Music ("qq"):  /soso/fcgi-bin/client_search_cp?w=        song search
                    /v8/fcg-bin/fcg_v8_album_info_cp.fcg?albummid=   album detail
                    /lyric/fcgi-bin/fcg_query_lyric_new.fcg?songmid=&nobase64=1   lyric (QQ-style &#NN; entities)
                    .../photo_new/T00{1,2}R<w>x<h>M000<mid>.jpg     singer / album pictures (PNG bytes)
  NetEase:          /api/search/get/web?type=100&s=       singer search (picUrl), /netease/img/<id>.jpg
  user endpoint:    /ep/search?q=  (Bearer token required)  candidates tagged source "netease"
  gci:              /api/search?keyword=, /api/info?name= | pay_id=&pay_type= | mid_str=
Point the app at it with ELTEREN_QQ_URL, ELTEREN_QQIMG_URL, ELTEREN_NETEASE_URL, ELTEREN_GCI_URL and the
endpointUrl setting. Usage: python3 stubs/music-sites.py [port]  (0 = any free port; the port is printed first).
"""
import calendar, json, re, struct, sys, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

SONGS = [
    dict(name="晴天", singer="周杰伦", singer_mid="0025NhlN2yWrP4", album="叶惠美", album_mid="000MkMni19ClKG",
         song_mid="0039MnYb0qxYhV", date="2003-07-31", seconds=269, genre="Pop", company="杰威尔音乐", pay_id="97773", pay_type="1"),
    dict(name="晴天 (Live)", singer="林小夏", singer_mid="003aQYLo2x8izP", album="翻唱集", album_mid="002fRO0N4FftzY",
         song_mid="001qvvgF38HVc4", date="2019-05-20", seconds=241, genre="Pop", company="小夏工作室", pay_id="55120", pay_type="2"),
    dict(name="七里香", singer="周杰伦", singer_mid="0025NhlN2yWrP4", album="七里香", album_mid="003DFRzD192KKD",
         song_mid="004Z8Ihr0JIu5s", date="2004-08-03", seconds=299, genre="Pop", company="杰威尔音乐", pay_id="97801", pay_type="1"),
    dict(name="阿刁", singer="赵雷", singer_mid="003FIuPz1dnwMa", album="无法长大", album_mid="0041iPlx2ENxXJ",
         song_mid="002TfSKq0Z8WdH", date="2016-12-14", seconds=316, genre="Folk", company="StreetVoice", pay_id="43210", pay_type="2"),
]
NETEASE_ARTISTS = [dict(id=6452, name="周杰伦"), dict(id=6731, name="赵雷"), dict(id=1007170, name="陈粒")]


def lyric_of(s):
    # a few timed lines per song, under a title tag, like the sites send
    return "[ti:%s]\n" % s["name"] + "\n".join("[00:%02d.%02d]%s 第%d行" % (i * 7, i * 11 % 100, s["name"], i + 1) for i in range(4))


def png(seed):
    # a real 8x8 PNG in one colour derived from the seed
    r, g, b = (zlib.crc32(seed.encode()) >> k & 255 for k in (0, 8, 16))
    raw = b"".join(b"\0" + bytes([r, g, b]) * 8 for _ in range(8))
    chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d))
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", 8, 8, 8, 2, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b"")


def search(keyword, fields):
    # every whitespace-separated word that occurs in the given fields counts; best-matching songs first
    words = [w for w in keyword.lower().split() if w]
    hits = [(sum(any(w in s[f].lower() for f in fields) for w in words), i, s) for i, s in enumerate(SONGS)]
    return [s for n, i, s in sorted(hits, key=lambda h: (-h[0], h[1])) if n > 0]


def gci_item(s, host):
    return dict(name=s["name"], singer=s["singer"], album=s["album"], pay_id=s["pay_id"], pay_type=s["pay_type"],
                mid_str=s["song_mid"], company=s["company"], time=s["date"], url="http://%s/gci/play/%s.mp3" % (host, s["song_mid"]))


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def send(self, code, body, ctype="application/json; charset=utf-8"):
        data = body if isinstance(body, bytes) else json.dumps(body, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        u = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        host = self.headers.get("Host", "127.0.0.1")
        p = u.path
        if p.endswith("/soso/fcgi-bin/client_search_cp"):
            n = int(q.get("n", "10"))
            songs = [dict(songname=s["name"], songmid=s["song_mid"], albumname=s["album"], albummid=s["album_mid"],
                          interval=s["seconds"], pubtime=calendar.timegm(tuple(map(int, s["date"].split("-"))) + (0, 0, 0)),
                          singer=[dict(name=s["singer"], mid=s["singer_mid"])]) for s in search(q.get("w", ""), ("name", "singer"))[:n]]
            return self.send(200, dict(code=0, data=dict(song=dict(totalnum=len(songs), list=songs))))
        if p.endswith("/fcg_v8_album_info_cp.fcg"):
            s = next((s for s in SONGS if s["album_mid"] == q.get("albummid")), None)
            if s is None:
                return self.send(200, dict(code=-1, data=None))
            return self.send(200, dict(code=0, data=dict(mid=s["album_mid"], name=s["album"], singername=s["singer"],
                                                           aDate=s["date"], genre=s["genre"], company=s["company"])))
        if p.endswith("/fcg_query_lyric_new.fcg"):
            s = next((s for s in SONGS if s["song_mid"] == q.get("songmid")), None)
            text = lyric_of(s) if s else ""
            if q.get("nobase64") == "1":
                text = "".join("&#%d;" % ord(c) if c in ":. \n" else c for c in text)
            return self.send(200, dict(retcode=0 if s else -1901, code=0 if s else -1901, lyric=text))
        m = re.search(r"/photo_new/T00([12])R\d+x\d+M000(\w+)\.jpg$", p)
        if m:
            mids = {s["singer_mid"] if m.group(1) == "1" else s["album_mid"] for s in SONGS}
            return self.send(200, png(m.group(2)), "image/jpeg") if m.group(2) in mids else self.send(404, b"", "text/plain")
        if p.endswith("/api/search/get/web"):
            kw = q.get("s", "").lower()
            artists = [dict(id=a["id"], name=a["name"], picUrl="http://%s/netease/img/%d.jpg" % (host, a["id"]))
                       for a in NETEASE_ARTISTS if kw and kw in a["name"].lower()] if q.get("type") == "100" else []
            return self.send(200, dict(code=200, result=dict(artists=artists, artistCount=len(artists))))
        m = re.search(r"/netease/img/(\d+)\.jpg$", p)
        if m:
            return self.send(200, png("ne" + m.group(1)), "image/jpeg") if any(a["id"] == int(m.group(1)) for a in NETEASE_ARTISTS) else self.send(404, b"", "text/plain")
        if p.endswith("/ep/search"):
            if not self.headers.get("Authorization", "").startswith("Bearer ") or len(self.headers["Authorization"]) <= 7:
                return self.send(401, dict(detail="token required"))
            return self.send(200, dict(songs=[dict(source="netease", title=s["name"], artist=s["singer"], album=s["album"],
                                                   year=int(s["date"][:4]), duration=s["seconds"] * 1000, genre=s["genre"], cover="")
                                              for s in search(q.get("q", ""), ("name", "singer"))]))
        if p.endswith("/api/search"):
            return self.send(200, dict(code=200, data=[gci_item(s, host) for s in search(q.get("keyword", ""), ("name", "singer", "album"))]))
        if p.endswith("/api/info"):
            if "name" in q:
                found = [s for s in SONGS if q["name"] and q["name"].lower() in s["name"].lower()]
            elif "pay_id" in q:
                found = [s for s in SONGS if s["pay_id"] == q["pay_id"] and s["pay_type"] == q.get("pay_type")]
            else:
                found = [s for s in SONGS if s["song_mid"] == q.get("mid_str")]
            return self.send(200, dict(code=200 if found else 404, data=[gci_item(s, host) for s in found]))
        self.send(404, dict(detail="no such path"))


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
