#!/usr/bin/env python3
"""Stand-in for the file service (FTS) that FTS.FTSClient talks to: an HTTP server on 127.0.0.1.

Each call is a POST of form fields (UserName, UserPassword, Node, File, Metadata) to /<call name>,
answered with Settings XML. Nodes live in memory; GET / lists them and their states.
At start the bucket is created on the S3 endpoint that AWS_ENDPOINT_URL_S3 names.

usage: fts_service.py PORT ACCOUNTS BUCKET REGION LIFETIME_MINUTES
       ACCOUNTS is name:password[,name:password...]; REGION a code such as US or EU.
"""
import datetime
import http.server
import itertools
import os
import secrets
import sys
import threading
import urllib.parse
import urllib.request
from xml.sax.saxutils import escape

REGIONS = {"US": "us-east-1", "USW1": "us-west-2", "USW2": "us-west-1", "EU": "eu-west-1",
           "APS1": "ap-southeast-1", "APN1": "ap-northeast-1", "SAE1": "sa-east-1"}


class Service:
    def __init__(self, accounts, bucket, region, lifetime, endpoint):
        self.accounts = dict(a.split(":", 1) for a in accounts.split(",") if a)
        self.bucket, self.region, self.lifetime, self.endpoint = bucket, region, lifetime, endpoint
        self.nodes = {}
        self.ids = itertools.count(1)
        self.lock = threading.Lock()

    def credentials(self):
        expiration = datetime.datetime.utcnow() + datetime.timedelta(minutes=self.lifetime)
        return {"AWSAccessKey": "AKIA" + secrets.token_hex(8).upper(), "AWSSecretKey": secrets.token_hex(20),
                "AccessToken": secrets.token_hex(32), "Expiration": expiration.strftime("%Y-%m-%d %H:%M:%SZ")}

    def call(self, name, form):
        if self.accounts.get(form.get("UserName")) != form.get("UserPassword"):
            return {"ResultCode": 2}
        node = form.get("Node", "")
        with self.lock:
            if name == "StartUploadFile":
                if not node:
                    return {"ResultCode": 3}
                file_name = form.get("File", "").replace("\\", "/").rsplit("/", 1)[-1]
                new_node = "%s/%d" % (node.rstrip("/"), next(self.ids))
                key = "%s/%s" % (new_node.strip("/"), file_name)
                self.nodes[new_node] = {"file": file_name, "key": key, "state": "started", "renewals": 0}
                return dict({"ResultCode": 0, "Node": new_node, "Agent": "AmazonS3", "Bucket": self.bucket, "Region": self.region,
                             "Key": key, "FileURL": "%s/%s/%s" % (self.endpoint, self.bucket, urllib.parse.quote(key))},
                            **self.credentials())
            entry = self.nodes.get(node)
            if entry is None or entry["state"] != "started":
                return {"ResultCode": 4}
            if name == "CompleteUploadFile":
                entry["state"] = "completed"
                return {"ResultCode": 0}
            if name == "CancelUploadFile":
                entry["state"] = "cancelled"
                return {"ResultCode": 0}
            if name == "UpdateUploadFileSettings":
                entry["renewals"] += 1
                return dict({"ResultCode": 0, "Agent": "AmazonS3"}, **self.credentials())
        return {"ResultCode": 1}


class Handler(http.server.BaseHTTPRequestHandler):
    def reply(self, text):
        body = text.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        with service.lock:
            self.reply("".join("%s %s %s renewals=%d\n" % (node, e["state"], e["key"], e["renewals"])
                               for node, e in service.nodes.items()))

    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        form = {k: v[0] for k, v in urllib.parse.parse_qs(self.rfile.read(length).decode("utf-8"), keep_blank_values=True).items()}
        answer = service.call(self.path.strip("/"), form)
        self.reply("<?xml version='1.0'?>\n<Settings>\n%s</Settings>" %
                   "".join("<%s>%s</%s>\n" % (k, escape(str(v)), k) for k, v in answer.items()))

    def log_message(self, format, *args):
        sys.stderr.write("fts_service: %s\n" % (format % args))


def create_bucket(endpoint, bucket, region):
    body = b"" if region == "us-east-1" else (
        "<CreateBucketConfiguration><LocationConstraint>%s</LocationConstraint></CreateBucketConfiguration>" % region).encode()
    request = urllib.request.Request("%s/%s" % (endpoint, bucket), data=body, method="PUT")
    try:
        urllib.request.urlopen(request).read()
    except urllib.error.HTTPError as e:
        if e.code != 409:  # already there
            raise


if __name__ == "__main__":
    port, accounts, bucket, region, lifetime = sys.argv[1:6]
    endpoint = os.environ["AWS_ENDPOINT_URL_S3"].rstrip("/")
    create_bucket(endpoint, bucket, REGIONS[region])
    service = Service(accounts, bucket, region, int(lifetime), endpoint)
    http.server.ThreadingHTTPServer(("127.0.0.1", int(port)), Handler).serve_forever()
