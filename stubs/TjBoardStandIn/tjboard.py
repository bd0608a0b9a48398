#!/usr/bin/python3
"""Stand-in for the TJ evaluation board, which cannot be had: the board's SCPI server over TCP.

Usage: tjboard.py PORT DRIVE
  PORT   TCP port to listen on at 127.0.0.1
  DRIVE  the board's USB drive: the folder holding its config sections (logging.xml, model.xml, ...).
         An FTP server serves the folder above it; the board gives "/run/media/<name of DRIVE>" as
         its FTP root, so the program fetches ftp://<board>/<name of DRIVE>/<section>.xml.

It answers the *IDN?, *RST, TJB: and DATA:STREAM: commands. While streaming it sends sample, LS,
MS and IR lines computed from a simple model: a half bridge feeding a 50 Hz load current whose
amplitude drifts, 40 s switching then 10 s idle, junction and base temperatures that follow the
losses. A restart makes it re-read its settings from the drive.
"""
import math
import os
import random
import select
import socket
import sys
import time
import xml.etree.ElementTree as ET

RATE = 1000             # samples a second while streaming: the program takes one sample a millisecond
CAL_POINTS = 1000       # points a model calibration collects, 125 a second
ERROR = '**ERROR: -113, "Undefined header"'
DEVICES = ('IGBT lower', 'diode lower', 'IGBT upper', 'diode upper')


class Board:
    def __init__(self, drive):
        self.drive = drive
        self.t0 = time.time()
        self.mark = 0
        self.file_no = 0
        self.fit = [1.0] * 4        # how far each device's model is from factory (0) to fitted (1)
        self.cal = None             # (start time, fit at start) while calibrating
        self.points = 0             # points the last calibration collected
        self.tj = [40.0] * 4        # junction temperatures: upper IGBT, upper diode, lower IGBT, lower diode
        self.tref = 35.0
        self.boot()

    def param(self, section, name, default):
        try:
            for p in ET.parse(os.path.join(self.drive, section + '.xml')).iter('parameter'):
                if p.findtext('name') == name:
                    return p.findtext('value')
        except (OSError, ET.ParseError):
            pass
        return default

    def boot(self, absent_s=0):
        """(Re)start of the board's application: it reads its settings and opens a new log file."""
        self.absent_until = time.time() + absent_s
        self.streaming = self.model_stats = False
        self.log_ir = self.param('logging', 'Log IR Board Inputs', 'Disabled') == 'Enabled'
        self.rated = int(float(self.param('model', 'Device rated current', '450')))
        self.comp = [int(self.param('programmable_logic', 'Vce Compensation Lower', '0')),
                     int(self.param('programmable_logic', 'Vce Compensation Upper', '0'))]
        self.file_no += 1
        self.logfile = '%s_%05d.csv' % (self.param('logging', 'Log File Prefix', 'tj'), self.file_no)
        self.log_bytes = 0

    def present(self):
        return time.time() >= self.absent_until

    def phase(self, t):
        """Load current amplitude (0 while idle) and seconds into the idle part of the cycle."""
        c = (t - self.t0) % 50
        if c >= 40:
            return 0.0, c - 40
        return self.rated * (0.6 + 0.25 * math.sin(2 * math.pi * (t - self.t0) / 120)), 0.0

    # ---- commands ----
    def command(self, cmd, addr):
        head, _, arg = cmd.partition(' ')
        head = head.upper()
        if head == '*IDN?':
            return 'TJ board stand-in,TJ Evaluation Board,TJB0000001,v1.0'
        if head == 'TJB:INFO:STATS:FIXED?':
            return '1,4,1,2,TJB-DEMO,/run/media/%s,3,/run/media/sdb1,/run/media/sdc1,/run/media/sdd1,%s' % (
                os.path.basename(os.path.normpath(self.drive)), 'LogIR' if self.log_ir else 'NoLogIR')
        if head == 'TJB:INFO:STATS:LIVE?':
            return self.live_stats(addr)
        if head == 'TJB:INFO:STATS:MODEL?':
            return self.model_stats_line()
        if head == 'TJB:DEV:RATEDCURRENT?':
            return str(self.rated)
        if head == 'TJB:INFO:FTPROOT?':
            return '"/run/media/%s"' % os.path.basename(os.path.normpath(self.drive))
        if head == 'TJB:APP:ECHO':
            return '"ECHO",' + arg
        if head == 'TJB:APP:SYNC':
            return 'SYNC OK'
        if head != 'TJB:APP:HEARTBEAT':     # logged: every command but the queries and the heartbeat
            print(cmd, flush=True)
        if head in ('*RST', 'DATA:STREAM:STOP'):
            self.streaming = False
        elif head == 'DATA:STREAM:START':
            self.streaming = True
            self.next_sample = self.next_ls = self.next_ms = self.next_ir = time.time()
        elif head == 'TJB:APP:RESTART':
            self.boot(absent_s=2)
        elif head == 'TJB:APP:MARKLOG':
            self.mark += 1
        elif head == 'TJB:APP:SETVCECOMP':
            self.comp = [int(v) for v in arg.split(',')]
        elif head in ('TJB:MODEL:STARTCAL', 'TJB:MODEL:FACTORYCAL', 'TJB:MODEL:BOOTCAL'):
            # Factory forgets every calibration, boot goes back to the one saved before power up.
            start = {'TJB:MODEL:STARTCAL': self.fit, 'TJB:MODEL:FACTORYCAL': [0.0] * 4,
                     'TJB:MODEL:BOOTCAL': [1.0] * 4}[head]
            self.cal = (time.time(), list(start))
        elif head in ('TJB:MODEL:STATS:ENABLE', 'TJB:MODEL:STATS:DISABLE'):
            self.model_stats = head.endswith('ENABLE')
        elif head not in ('TJB:APP:SETRTC', 'TJB:APP:HEARTBEAT'):
            return ERROR
        return None

    # ---- stream lines ----
    def live_stats(self, addr):
        t = time.time()
        amp, idle_s = self.phase(t)
        state = 'Switching active' if amp else 'Timing out'
        usb = 'Ok' if self.present() else 'Waiting for board data'
        return ('LS,%d,%.1f,%d,0,0,%s,%d,%d,%s,%.0f,%.1f,%d,0,64,None,0.0,%s,%.1f,7450.0,7450.0,7450.0,%s,RTOS Running'
                % (int((t - self.t0) * 1000), 11.5 + random.random() * 3, 900 + random.randrange(50),
                   self.logfile, self.log_bytes, self.mark, state, (60 - idle_s) * 1000 if idle_s else 0,
                   7600 - self.log_bytes / 1e6, 400 + random.randrange(20), addr,
                   7600 - self.log_bytes / 1e6, usb))

    def cal_progress(self):
        """Points collected so far; the calibration ends when the buffer is full."""
        if self.cal is not None:
            self.points = min(CAL_POINTS, int((time.time() - self.cal[0]) * 125))
            self.fit = [f + (1 - f) * self.points / CAL_POINTS for f in self.cal[1]]
            if self.points == CAL_POINTS:
                self.cal = None
        return self.points

    def model_stats_line(self):
        points = self.cal_progress()
        fields = ['MS']
        for d, f in enumerate(self.fit):
            v0 = 0.7 + 0.1 * (d % 2 == 0)
            fields += ['%.4f' % ((v0 + 0.01 * k) * (1 + 0.04 * f)) for k in range(9)]
            fields += ['%.5f' % ((0.004 - 0.0001 * k) * (1 - 0.05 * f)) for k in range(9)]
            fields += ['%.4f' % (0.0025 * (1 + 0.1 * f)), '%.4f' % (0.05 * (1 + 0.2 * f))]
        fields += ['85', '240', '42', '120', '40', '115', '0',
                   str(points), str(points // 20), '1' if self.cal is None else '0']
        return ','.join(fields)

    def sample(self, t):
        amp, _ = self.phase(t)
        dt = 1.0 / RATE
        load = (amp / self.rated) ** 2
        # First order: junctions follow their losses within seconds, the base plate within a minute.
        self.tref += (30 + 25 * load - self.tref) * dt / 60
        for n, rise in enumerate((45, 30, 45, 30)):
            self.tj[n] += (self.tref + rise * load - self.tj[n]) * dt / 3
        i = amp * math.sin(2 * math.pi * 50 * t)
        if amp:
            self.log_bytes += 160

        def vce(cur, tj, comp):
            # IGBT for positive current, its diode for negative; plus the board's compensation
            v = 0.8 + 0.0035 * cur * (1 + 0.004 * (tj - 25)) if cur >= 0 else -(0.7 + 0.0025 * -cur)
            return v + comp / 256.0 + random.gauss(0, 0.01)

        up = (0, '%.2f' % i, '%.4f' % vce(i, self.tj[0], self.comp[1]))
        lo = (0, '%.2f' % -i, '%.4f' % vce(-i, self.tj[2], self.comp[0]))
        ripple = 2 * load * math.sin(2 * math.pi * 50 * t)
        temps = (self.tref, self.tref - 1.5, self.tref + 0.5,
                 self.tj[0] + ripple, self.tj[1] - ripple, self.tj[2] - ripple, self.tj[3] + ripple)
        return ','.join(map(str, ('DA' if amp else 'ID', *lo, *up) + tuple('%.2f' % x for x in temps)
                            + ('%.1f' % (600 + random.gauss(0, 1)), *lo, *up)))

    def ir(self):
        # Sensors in the order of the IR line; each reads its junction with its own offset
        which = (3, 3, 2, 1, 0, 0, 2, 2, 3, 0, 1, 1)
        vals = ['%.2f' % (self.tj[w] + (k % 3 - 1) * 1.5 + random.gauss(0, 0.2)) for k, w in enumerate(which)]
        return ','.join(['IR'] + vals + ['%.2f' % (self.tref + 2), '%.2f' % (self.tref + 1)])

    def stream(self, addr):
        now = time.time()
        lines = []
        while self.next_sample <= now and len(lines) < 50:
            lines.append(self.sample(self.next_sample))
            self.next_sample += 1.0 / RATE
        self.next_sample = max(self.next_sample, now - 0.1)
        if now >= self.next_ls:
            lines.append(self.live_stats(addr))
            self.next_ls = now + 1
        if self.model_stats and now >= self.next_ms:
            lines.append(self.model_stats_line())
            self.next_ms = now + 1
        if self.log_ir and now >= self.next_ir:
            lines.append(self.ir())
            self.next_ir = now + 0.2
        return lines


def serve(board, conn):
    conn.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
    addr = conn.getsockname()[0]
    board.streaming = False
    buf = b''
    while True:
        if select.select([conn], [], [], 0.01)[0]:
            data = conn.recv(4096)
            if not data:
                return
            buf += data
            while b'\n' in buf:
                line, buf = buf.split(b'\n', 1)
                reply = board.command(line.decode('ascii', 'replace').strip(), addr)
                if reply is not None:
                    conn.sendall((reply + '\n').encode('ascii'))
        if board.streaming:
            for line in board.stream(addr):
                conn.sendall((line + '\n').encode('ascii'))


def main():
    board = Board(sys.argv[2])
    srv = socket.socket()
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind(('127.0.0.1', int(sys.argv[1])))
    srv.listen(1)
    print('TJ board stand-in on 127.0.0.1:%s, drive %s' % (sys.argv[1], sys.argv[2]), flush=True)
    while True:
        conn, peer = srv.accept()
        print('connected', peer, flush=True)
        try:
            serve(board, conn)
        except OSError as e:
            print('connection lost:', e, flush=True)
        conn.close()
        print('disconnected', flush=True)


if __name__ == '__main__':
    main()
