#!/usr/bin/env python3
"""Stand-in for a home router's UPnP Internet Gateway Device (the router that UpnpManager asks to
forward a port, which cannot be had here).

It answers SSDP M-SEARCH on 239.255.255.250:1900, serves a device description with a
WANIPConnection:1 service on 127.0.0.1, and answers that service's SOAP actions with port
mappings kept in memory and the external address given on the command line. Run it only inside a
network namespace (unshare -n, lo up with multicast on, 224.0.0.0/4 routed to lo).

Usage: gateway.py EXTERNAL_ADDRESS
Prints "ready <description URL>" once it answers, then one line per SOAP action.
"""
import re, socket, struct, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

SERVICE = "urn:schemas-upnp-org:service:WANIPConnection:1"
UUID = "uuid:6a1c0c3e-0000-4000-8000-1a2b3c4d5e6f"
external_address = sys.argv[1]
ENTRY = ("NewInternalPort", "NewInternalClient", "NewEnabled", "NewPortMappingDescription", "NewLeaseDuration")
mappings = {}  # (remote host, external port, protocol) -> the ENTRY arguments of its AddPortMapping
lock = threading.Lock()

DESCRIPTION = f"""<?xml version="1.0"?>
<root xmlns="urn:schemas-upnp-org:device-1-0"><specVersion><major>1</major><minor>0</minor></specVersion>
<device><deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType>
<friendlyName>UPnP gateway stand-in</friendlyName><manufacturer>stubs</manufacturer><modelName>upnp-gateway</modelName><UDN>{UUID}</UDN>
<deviceList><device><deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType><friendlyName>WAN</friendlyName><UDN>{UUID}-1</UDN>
<deviceList><device><deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType><friendlyName>WAN connection</friendlyName><UDN>{UUID}-2</UDN>
<serviceList><service><serviceType>{SERVICE}</serviceType><serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>
<controlURL>/ctl/IPConn</controlURL><eventSubURL>/evt/IPConn</eventSubURL><SCPDURL>/WANIPCn.xml</SCPDURL></service></serviceList>
</device></deviceList></device></deviceList></device></root>"""

# Errors as the UPnP IGD WANIPConnection:1 specification numbers them.
FAULTS = {401: "Invalid Action", 402: "Invalid Args", 714: "NoSuchEntryInArray", 718: "ConflictInMappingEntry"}

class Fault(Exception):
    pass

def act(action, args):
    """Performs one SOAP action on the mapping table and returns its output arguments."""
    key = lambda: (args.get("NewRemoteHost", ""), int(args["NewExternalPort"]), args["NewProtocol"].upper())
    with lock:
        if action == "GetExternalIPAddress":
            return {"NewExternalIPAddress": external_address}
        if action == "AddPortMapping":
            old = mappings.get(key())
            if old and old["NewInternalClient"] != args["NewInternalClient"]:
                raise Fault(718)
            mappings[key()] = {k: args.get(k, "") for k in ENTRY}
            return {}
        if action == "DeletePortMapping":
            if mappings.pop(key(), None) is None:
                raise Fault(714)
            return {}
        if action == "GetSpecificPortMappingEntry":
            if key() not in mappings:
                raise Fault(714)
            return mappings[key()]
    raise Fault(401)

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body, content_type='text/xml; charset="utf-8"'):
        data = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/rootDesc.xml":
            self.reply(200, DESCRIPTION)
        else:
            self.reply(404, "not found", "text/plain")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        action = self.headers.get("SOAPAction", "").strip('"').split("#")[-1]
        args = dict(re.findall(r"<(New\w+)>([^<]*)</\1>", body))
        try:
            if self.path != "/ctl/IPConn":
                raise Fault(401)
            result = act(action, args)
            print(action, args, "->", result, flush=True)
            out = "".join(f"<{k}>{escape(str(v))}</{k}>" for k, v in result.items())
            self.reply(200, envelope(f'<u:{action}Response xmlns:u="{SERVICE}">{out}</u:{action}Response>'))
        except (Fault, KeyError, ValueError) as error:
            code = error.args[0] if isinstance(error, Fault) else 402
            print(action, args, "-> fault", code, flush=True)
            self.reply(500, envelope(
                '<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>'
                f'<UPnPError xmlns="urn:schemas-upnp-org:control-1-0"><errorCode>{code}</errorCode>'
                f'<errorDescription>{FAULTS[code]}</errorDescription></UPnPError></detail></s:Fault>'))

    def log_message(self, *args):
        pass

def envelope(inner):
    return ('<?xml version="1.0"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/" '
            f's:encodingStyle="http://schemas.xmlsoap.org/soap/encoding/"><s:Body>{inner}</s:Body></s:Envelope>')

def answer_searches(ssdp, location):
    while True:
        data, sender = ssdp.recvfrom(2048)
        text = data.decode(errors="replace")
        target = re.search(r"^ST:\s*(.+?)\s*$", text, re.I | re.M)
        if not text.startswith("M-SEARCH") or not target or target.group(1) not in ("ssdp:all", SERVICE):
            continue
        ssdp.sendto((f"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nEXT:\r\nLOCATION: {location}\r\n"
                     f"SERVER: Linux UPnP/1.0 upnp-gateway/1.0\r\nST: {SERVICE}\r\nUSN: {UUID}::{SERVICE}\r\n\r\n").encode(), sender)

http = ThreadingHTTPServer(("127.0.0.1", 0), Handler)
location = f"http://127.0.0.1:{http.server_address[1]}/rootDesc.xml"
threading.Thread(target=http.serve_forever, daemon=True).start()
ssdp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
ssdp.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
ssdp.bind(("", 1900))
ssdp.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP,
                struct.pack("4s4s", socket.inet_aton("239.255.255.250"), socket.inet_aton("127.0.0.1")))
print("ready", location, flush=True)
answer_searches(ssdp, location)
