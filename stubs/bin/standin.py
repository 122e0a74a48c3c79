"""Stand-in helpers shared by the Windows tool stand-ins in this folder (not Windows code).

The stand-in PC is the JSON machine file that FENVAVIO_MACHINE names; FenvaVio's in-process
WMI and Windows Update stand-ins read and change the same file.
"""
import json, os, re, shutil, sys, tempfile, time

STUBS = os.path.dirname(os.path.dirname(os.path.realpath(__file__)))


def path():
    p = os.environ.get('FENVAVIO_MACHINE')
    if not p or not os.path.isfile(p):
        sys.exit('stand-in: FENVAVIO_MACHINE does not name a machine file')
    return p


def load():
    with open(path(), encoding='utf-8') as f:
        return json.load(f)


def save(machine):
    fd, temp = tempfile.mkstemp(dir=os.path.dirname(path()))
    with os.fdopen(fd, 'w', encoding='utf-8') as f:
        json.dump(machine, f, indent=1)
    os.replace(temp, path())


def rows(machine, cls):
    return machine.setdefault('Wmi', {}).setdefault(cls, [])


def store_folder():
    """Folder of the stand-in driver store, beside the machine file."""
    return os.path.join(os.path.dirname(path()), 'DriverStore')


def inf_read(file):
    data = open(file, 'rb').read()
    for bom, codec in ((b'\xff\xfe', 'utf-16'), (b'\xfe\xff', 'utf-16'), (b'\xef\xbb\xbf', 'utf-8-sig')):
        if data.startswith(bom):
            return data.decode(codec)
    return data.decode('latin-1')


def inf_sections(text):
    section, result = '', {}
    for raw in text.splitlines():
        line = raw.split(';')[0].strip()
        if line.startswith('[') and line.endswith(']'):
            section = line[1:-1].strip().lower()
            continue
        if '=' in line:
            key, value = line.split('=', 1)
            result.setdefault(section, []).append((key.strip(), value.strip()))
    return result


def inf_info(file):
    """Model IDs, provider and version of an INF, as Windows reads its model rows."""
    sections = inf_sections(inf_read(file))
    strings = {k.lower(): v.strip('"') for k, v in sections.get('strings', [])}
    resolve = lambda s: re.sub(r'%([A-Za-z0-9_.-]+)%', lambda m: strings.get(m.group(1).lower(), m.group(0)), s.strip().strip('"'))
    ids = set()
    for name, entries in sections.items():
        if name == 'manufacturer' or name == 'strings' or name.startswith('strings.'):
            continue
        for _, value in entries:
            ids.update(resolve(field).upper() for field in value.split(',')[1:])
    version = dict((k.lower(), v) for k, v in sections.get('version', []))
    driver_ver = version.get('driverver', '').split(',')
    return {'ids': ids, 'provider': resolve(version.get('provider', '')), 'version': driver_ver[1].strip() if len(driver_ver) > 1 else ''}


def install_on_devices(machine, ids, version, provider, inf_name):
    """A driver now works on each present device that an ID names: problem code 0 and a
    signed-driver row, as Windows shows after an install. Returns the devices it matched."""
    matched = []
    signed = rows(machine, 'Win32_PnPSignedDriver')
    for device in rows(machine, 'Win32_PnPEntity'):
        names = {x.upper() for x in (device.get('HardwareID') or []) + (device.get('CompatibleID') or [])}
        if not names & ids:
            continue
        device['ConfigManagerErrorCode'] = 0
        matched.append(device.get('Name', ''))
        row = next((r for r in signed if r.get('DeviceID', '').upper() == device.get('PNPDeviceID', '').upper()), None)
        if row is None:
            row = {'DeviceID': device.get('PNPDeviceID', '')}
            signed.append(row)
        row.update({'DriverVersion': version, 'DriverProviderName': provider, 'InfName': inf_name, 'DriverDate': time.strftime('%Y%m%d') + '000000.******+000'})
    return matched


def add_driver(machine, inf, install):
    """Adds an INF's package to the driver store (third-party packages are oemN.inf)."""
    info = inf_info(inf)
    store = machine.setdefault('DriverStore', [])
    published = 'oem%d.inf' % (len(store) + 1)
    folder = os.path.join(store_folder(), published[:-4])
    shutil.copytree(os.path.dirname(os.path.abspath(inf)), folder, dirs_exist_ok=True)
    store.append({'Published': published, 'Original': os.path.basename(inf), 'Provider': info['provider'], 'Version': info['version'], 'Folder': published[:-4]})
    print('Adding driver package:  %s\nDriver package added successfully. (Published Name: %s)' % (os.path.basename(inf), published))
    matched = install_on_devices(machine, info['ids'], info['version'], info['provider'], published) if install else []
    for name in matched:
        print('Driver package installed on device: %s' % name)
    return matched


def export_drivers(machine, destination):
    os.makedirs(destination, exist_ok=True)
    for package in machine.get('DriverStore', []):
        target = os.path.join(destination, package['Published'][:-4] + '_' + package['Original'][:-4])
        shutil.copytree(os.path.join(store_folder(), package['Folder']), target, dirs_exist_ok=True)
        print('Exporting driver package:   %s (%s)\nDriver package exported successfully.' % (package['Published'], package['Original']))
    print('Total driver packages:  %d' % len(machine.get('DriverStore', [])))
