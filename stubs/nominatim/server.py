#!/usr/bin/env python3
"""Stand-in for the OpenStreetMap Nominatim reverse-geocoding server.

Answers GET /reverse?format=xml&lat=..&lon=..[&accept-language=..&addressdetails=1] with Nominatim's
<reversegeocode><result/><addressparts/></reversegeocode> XML for the nearest place of gazetteer.csv
(real places and their coordinates), or with an <error> element when no place lies within MAX_KM.
Usage: server.py PORT   (listens on 127.0.0.1)
"""
import csv, math, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse
from xml.sax.saxutils import escape

MAX_KM = 100.0
PARTS = ('city', 'county', 'state_district', 'state', 'country', 'country_code')

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'gazetteer.csv'), encoding='utf-8') as f:
    PLACES = list(csv.DictReader(f))


def distance_km(lat1, lon1, lat2, lon2):
    a = (math.sin(math.radians(lat2 - lat1) / 2) ** 2 + math.cos(math.radians(lat1)) * math.cos(math.radians(lat2))
         * math.sin(math.radians(lon2 - lon1) / 2) ** 2)
    return 2 * 6371.0 * math.asin(math.sqrt(a))


def reverse(lat, lon):
    place = min(PLACES, key=lambda p: distance_km(lat, lon, float(p['latitude']), float(p['longitude'])))
    if distance_km(lat, lon, float(place['latitude']), float(place['longitude'])) > MAX_KM:
        return '<reversegeocode querystring="lat=%s&amp;lon=%s"><error>Unable to geocode</error></reversegeocode>' % (lat, lon)
    name = ', '.join(place[p] for p in PARTS[:-1] if place[p])
    parts = ''.join('<%s>%s</%s>' % (p, escape(place[p]), p) for p in PARTS if place[p])
    return ('<reversegeocode querystring="lat=%s&amp;lon=%s"><result lat="%s" lon="%s">%s</result><addressparts>%s</addressparts></reversegeocode>'
            % (lat, lon, place['latitude'], place['longitude'], escape(name), parts))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        query = parse_qs(url.query)
        try:
            body = reverse(float(query['lat'][0]), float(query['lon'][0])) if url.path == '/reverse' else None
        except (KeyError, ValueError):
            body = None
        if body is None:
            self.send_error(400, 'expected /reverse?lat=..&lon=..')
            return
        data = ('<?xml version="1.0" encoding="UTF-8"?>\n' + body).encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'text/xml; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
    print('listening on 127.0.0.1:%d' % server.server_address[1], flush=True)
    server.serve_forever()
