"""Stand-in of the Windows host for the manager's runs off Windows: shared parts of stubs/sc.exe,
icacls.exe, net.exe and explorer.exe. Services live where Windows keeps them, in the registry key
HKLM\\SYSTEM\\CurrentControlSet\\Services\\<name>, here in Mono's emulated registry ($MONO_REGISTRY_PATH
or /etc/mono/registry; key folders in lower case, values in values.xml). What Windows keeps in memory
or in its own files (running services, the System event log, folder rights, local groups) lives in
the host folder $MILEZO_HOST_DIR or <temp>/milezo-host."""
import base64
import datetime
import json
import os
import tempfile
import xml.etree.ElementTree as ET

REGISTRY = os.environ.get("MONO_REGISTRY_PATH") or "/etc/mono/registry"
HOST_DIR = os.environ.get("MILEZO_HOST_DIR") or os.path.join(tempfile.gettempdir(), "milezo-host")
SERVICES = os.path.join(REGISTRY, "LocalMachine", "system", "currentcontrolset", "services")


def service_dir(name):
    return os.path.join(SERVICES, name.lower())


def read_values(name):
    """Values of a service key as {name: (type, value)}; None when the service does not exist."""
    path = os.path.join(service_dir(name), "values.xml")
    if not os.path.isdir(service_dir(name)):
        return None
    values = {}
    if os.path.exists(path):
        for v in ET.parse(path).getroot().findall("value"):
            kind, text = v.get("type"), v.text or ""
            if kind == "int":
                values[v.get("name")] = (kind, int(text))
            elif kind == "bytearray":
                values[v.get("name")] = (kind, base64.b64decode(text))
            else:
                values[v.get("name")] = (kind, text)
    return values


def write_values(name, values):
    os.makedirs(service_dir(name), exist_ok=True)
    root = ET.Element("values")
    for key, (kind, value) in values.items():
        v = ET.SubElement(root, "value", name=key, type=kind)
        v.text = base64.b64encode(value).decode() if kind == "bytearray" else str(value)
    tmp = os.path.join(service_dir(name), "values.xml.tmp")
    with open(tmp, "w", encoding="utf-8") as f:
        f.write(ET.tostring(root, encoding="unicode"))
    os.replace(tmp, os.path.join(service_dir(name), "values.xml"))


def host_path(*parts):
    path = os.path.join(HOST_DIR, *parts)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    return path


def load_json(name, default):
    path = host_path(name)
    if not os.path.exists(path):
        return default
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def save_json(name, data):
    path = host_path(name)
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(data, f, ensure_ascii=False, indent=1)
    os.replace(path + ".tmp", path)


def write_event(log, event_id, *params):
    """One event of the System log: time, id and the message parameters, tab-separated."""
    now = datetime.datetime.now(datetime.timezone.utc).isoformat()
    with open(host_path("eventlog", log + ".log"), "a", encoding="utf-8") as f:
        f.write("\t".join([now, str(event_id)] + [str(p) for p in params]) + "\n")
