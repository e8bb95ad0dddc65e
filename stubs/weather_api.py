#!/usr/bin/env python3
"""Stand-in for the open-meteo forecast and geocoding API (/v1/forecast and /v1/search).

A small HTTP server on 127.0.0.1 that answers from a places data file:
    python3 weather_api.py PORT [PLACES_JSON]
Each place has one day of hourly weather, repeated for every forecast day.
"""
import json
import math
import os
import sys
from datetime import datetime, timedelta
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse
from zoneinfo import ZoneInfo

PLACES = []


def nearest_place(lat, lon):
    return min(PLACES, key=lambda p: math.hypot(p["latitude"] - lat, p["longitude"] - lon))


def forecast(query):
    try:
        lat = float(query["latitude"][0])
        lon = float(query["longitude"][0])
        days = int(query.get("forecast_days", ["7"])[0])
    except (KeyError, ValueError):
        return 400, {"error": True, "reason": "Parameter 'latitude' and 'longitude' must be numbers"}
    place = nearest_place(lat, lon)
    zone = ZoneInfo(place["timezone"])
    today = datetime.now(zone).replace(hour=0, minute=0, second=0, microsecond=0)
    hourly = {"time": [(today + timedelta(hours=h)).strftime("%Y-%m-%dT%H:%M") for h in range(24 * days)]}
    for name in query.get("hourly", [""])[0].split(","):
        if name not in place["hourly"]:
            return 400, {"error": True, "reason": "Cannot initialize WeatherVariable from invalid String value " + name}
        hourly[name] = place["hourly"][name] * days
    offset = int(today.utcoffset().total_seconds())
    return 200, {"latitude": place["latitude"], "longitude": place["longitude"],
                 "timezone": place["timezone"], "utc_offset_seconds": offset, "hourly": hourly}


def search(query):
    name = query.get("name", [""])[0].strip()
    count = int(query.get("count", ["10"])[0])
    fields = ("name", "admin1", "admin2", "country", "latitude", "longitude", "timezone")
    found = [{k: p[k] for k in fields} for p in PLACES
             if name and any(name in p[k] for k in ("name", "admin1", "admin2"))][:count]
    body = {"generationtime_ms": 0.1}
    if found:
        body["results"] = found
    return 200, body


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        routes = {"/v1/forecast": forecast, "/v1/search": search}
        if url.path in routes:
            status, body = routes[url.path](parse_qs(url.query))
        else:
            status, body = 404, {"error": True, "reason": "Not Found"}
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1])
    path = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "places.json")
    with open(path, encoding="utf-8") as f:
        PLACES = json.load(f)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
