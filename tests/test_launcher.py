import os, select, shutil, signal, socket, subprocess, sys, time
from pathlib import Path
import pytest

ROOT = Path(__file__).resolve().parent.parent
LAUNCHER = ROOT / 'src/bin/Release/net48/Launcher.exe'
GAME = ROOT / 'stubs/fantasy/bin/Release/net48'


@pytest.fixture(scope='session')
def display():
    r, w = os.pipe()
    xvfb = subprocess.Popen(['Xvfb', '-displayfd', str(w), '-screen', '0', '1024x768x24'], pass_fds=[w], start_new_session=True)
    os.close(w)
    assert select.select([r], [], [], 30)[0]
    yield ':' + os.read(r, 16).decode().strip()
    os.killpg(xvfb.pid, signal.SIGKILL)
    xvfb.wait()


@pytest.fixture
def start(display):
    procs = []

    def start(args, cwd, log=os.devnull, **env):
        with open(log, 'w') as out:
            procs.append(subprocess.Popen(args, cwd=cwd, env=dict(os.environ, DISPLAY=display, **env), start_new_session=True, stdout=out, stderr=out))
        return procs[-1]
    yield start
    for p in procs:
        try:
            os.killpg(p.pid, signal.SIGKILL)
        except ProcessLookupError:
            pass
        p.wait()


def free_port():
    with socket.socket() as s:
        s.bind(('127.0.0.1', 0))
        return s.getsockname()[1]


def serve(start, args, folder, port):
    start([sys.executable] + args + [str(port)], folder, str(folder / 'server.log'))
    for _ in range(100):
        try:
            socket.create_connection(('127.0.0.1', port)).close()
            return port
        except OSError:
            time.sleep(0.1)
    raise AssertionError('server did not start')


def xdotool(display, *args):
    # A window that closes while xdotool walks the tree ends it with BadWindow: try again.
    for _ in range(20):
        if subprocess.run(['xdotool'] + list(args), env=dict(os.environ, DISPLAY=display), timeout=60, stdout=subprocess.DEVNULL).returncode == 0:
            return
        time.sleep(0.1)
    raise AssertionError('xdotool %s failed' % ' '.join(args))


def launch(start, game, port):
    game.mkdir(exist_ok=True)
    return start(['mono', str(LAUNCHER)], game, SYNEREN_UPDATER_URL='http://127.0.0.1:%d/updater.php' % port)


def test_failed_update_is_reported(start, display, tmp_path):
    launch(start, tmp_path / 'game', free_port())
    xdotool(display, 'search', '--sync', '--name', '^Emberfall Realm Launcher$')
    xdotool(display, 'search', '--sync', '--name', '^Updater Error$')
    xdotool(display, 'key', 'Return')
    xdotool(display, 'search', '--sync', '--name', r'^Error updating\.$')


def test_game_folder_updated_then_game_started(start, tmp_path):
    release, game = tmp_path / 'release', tmp_path / 'game'
    shutil.copytree(GAME, release)
    (release / 'data').mkdir()
    (release / 'data/a.txt').write_text('new a')
    (release / 'data/c.txt').write_text('same c')
    (release / 'b.txt').write_text('new b')
    (game / 'data').mkdir(parents=True)
    (game / 'data/c.txt').write_text('same c')
    (game / 'b.txt').write_text('stale b')
    port = serve(start, [str(ROOT / 'stubs/update_server.py'), str(release)], tmp_path, free_port())
    assert launch(start, game, port).wait(timeout=120) == 0
    for name in ['data/a.txt', 'b.txt', 'fantasy.exe']:
        assert (game / name).read_bytes() == (release / name).read_bytes()
    assert 'GET /data/c.txt' not in (tmp_path / 'server.log').read_text()
    for _ in range(100):
        if (game / 'fantasy.log').exists() and (game / 'fantasy.log').read_text():
            break
        time.sleep(0.1)
    assert (game / 'fantasy.log').read_text().strip() == 'SYNEREN=1'


def test_path_outside_folder_skipped_and_no_game_to_start(start, display, tmp_path):
    port = free_port()
    (tmp_path / 'updater.php').write_text('{"url": "http://127.0.0.1:%d/", "files": {"../outside.txt": "00000000"}}' % port)
    serve(start, ['-m', 'http.server', '-b', '127.0.0.1'], tmp_path, port)
    launcher = launch(start, tmp_path / 'game', port)
    xdotool(display, 'search', '--sync', '--name', '^Error$')
    xdotool(display, 'key', 'Return')
    assert launcher.wait(timeout=60) == 0
    assert 'outside.txt' not in (tmp_path / 'server.log').read_text()
    assert not (tmp_path / 'outside.txt').exists()


def test_download_not_matching_its_crc_is_reported_and_not_started(start, display, tmp_path):
    port = free_port()
    shutil.copy(GAME / 'fantasy.exe', tmp_path)
    (tmp_path / 'updater.php').write_text('{"url": "http://127.0.0.1:%d/", "files": {"fantasy.exe": "00000000"}}' % port)
    serve(start, ['-m', 'http.server', '-b', '127.0.0.1'], tmp_path, port)
    launch(start, tmp_path / 'game', port)
    xdotool(display, 'search', '--sync', '--name', '^Updater Error$')
    xdotool(display, 'key', 'Return')
    xdotool(display, 'search', '--sync', '--name', r'^Error updating\.$')
    assert not (tmp_path / 'game/fantasy.log').exists()
