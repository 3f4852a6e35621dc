#!/usr/bin/env python3
# Writes the placeholder model pack DeidaraModels.bin in the format DeidaraPack.Load reads: one
# octahedron mesh per part, the bones src/ looks up by name, and every clip it plays with three
# frames. A clip holds the first n bones of its model, so the animated bones come first.
# Deterministic: every run writes the same bytes.
import math, os, struct

floats, ints = [], []          # pool slices, back to back in head order (stride 0: not delta coded)

def fslice(a):
    floats.append([float(x) for x in a]); return len(floats) - 1

def islice(a):
    ints.append([int(x) for x in a]); return len(ints) - 1

def s(t):                      # BinaryWriter string: 7-bit length prefix, then UTF-8
    b = t.encode(); n = len(b); out = b''
    while n >= 0x80: out += bytes([n & 0x7f | 0x80]); n >>= 7
    return out + bytes([n]) + b

def f(*a): return struct.pack('<%df' % len(a), *a)
def i(*a): return struct.pack('<%di' % len(a), *a)

def rot(k, deg):               # quaternion (x, y, z, w) turning deg about axis k (0 x, 1 y, 2 z)
    h = math.radians(deg) / 2
    return [math.sin(h) if j == k else 0.0 for j in range(3)] + [math.cos(h)]

# Octahedron +x -x +y -y +z -z; normals, uvs, weights and triangles are shared by every mesh.
AX = [(1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1)]
TRI = []
for a in (0, 1):
    for b in (2, 3):
        for c in (4, 5):
            p, q, r = AX[a], AX[b], AX[c]
            u = [q[k] - p[k] for k in range(3)]; v = [r[k] - p[k] for k in range(3)]
            n = (u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0])
            TRI += [a, b, c] if sum(n[k] * (p[k] + q[k] + r[k]) for k in range(3)) > 0 else [a, c, b]
N, UV = fslice(sum(AX, ())), fslice([0, .5, 1, .5, .5, 1, .5, 0, .5, .5, .5, .5])
BW, TR = fslice([1, 0, 0, 0] * 6), islice(TRI)
BI = {}                        # bone index slices (4 per vertex), one per bone number

def mesh(name, bone, centre, ext, color):
    if bone not in BI: BI[bone] = islice([bone, 0, 0, 0] * 6)
    v = [centre[k] + AX[j][k] * ext[k] for j in range(6) for k in range(3)]
    return s(name) + b'\0' + i(4) + f(*color) + i(fslice(v), N, UV, BW, BI[bone], TR)

def turn(bone, k, degs):       # tracks for q[k] and w of a bone turning about axis k
    qs = [rot(k, d) for d in degs]
    return {(bone, 3 + j): [q[j] for q in qs] for j in (k, 3)}

def model(key, bones, meshes, clips):
    # bones: (name, parent name or None, position, rotation); clips: (name, seconds, loop, bones, tracks)
    names = [b[0] for b in bones]
    rest = [p + q + [1, 1, 1] for _, _, p, q in bones]
    out = s(key) + i(len(bones))
    for (n, par, _, _), r in zip(bones, rest):
        out += s(n) + i(names.index(par) if par else -1) + f(*r)
    out += i(len(meshes)) + b''.join(meshes) + i(len(clips))
    for name, dur, loop, nb, tracks in clips:
        out += s(name) + f(dur) + bytes([loop]) + i(3, nb)
        for b in range(nb):
            for c in range(10):
                out += b'\1' + i(fslice(tracks[(b, c)])) if (b, c) in tracks else b'\0' + f(rest[b][c])
    return out

Q0 = [0, 0, 0, 1]
P = 'ddr00t0 '
deidara = [(P + n, par and P + par, p, Q0) for n, par, p in [
    ('r upperarm', 'spine1', [.18, .22, 0]), ('pelvis', 'trall', [0, .95, 0]), ('trall', None, [0, 0, 0]),
    ('spine', 'pelvis', [0, .1, 0]), ('spine1', 'spine', [0, .2, 0]),
    ('r forearm', 'r upperarm', [.27, 0, 0]), ('r hand', 'r forearm', [.25, 0, 0]),
    ('l upperarm', 'spine1', [-.18, .22, 0]), ('l forearm', 'l upperarm', [-.27, 0, 0]), ('l hand', 'l forearm', [-.25, 0, 0]),
    ('neck', 'spine1', [0, .3, 0]), ('head', 'neck', [0, .1, 0]),
    ('r thigh', 'pelvis', [.1, -.05, 0]), ('r calf', 'r thigh', [0, -.42, 0]), ('r foot', 'r calf', [0, -.42, 0]),
    ('l thigh', 'pelvis', [-.1, -.05, 0]), ('l calf', 'l thigh', [0, -.42, 0]), ('l foot', 'l calf', [0, -.42, 0]),
    ('hair0', 'head', [0, -.05, -.1]), ('hair1', 'hair0', [0, -.3, 0])]]
# Body for every skin, then one outfit per skin (0 Akatsuki, 1 Casual, 2 No Cloak, 3 Edo Tensei).
dmeshes = [mesh('body', 1, (0, .85, 0), (.22, .85, .14), [.93, .8, .68, 1])] + [
    mesh('outfit%d' % k, 4, (0, 1.0, 0), (.26, .4, .17), c) for k, c in
    enumerate([[.1, .1, .12, 1], [.3, .35, .5, 1], [.35, .3, .3, 1], [.45, .42, .4, 1]])]
# Base clips bob the pelvis and hang the right arm; gestures swing the arm, and their lengths
# cover every frame src/ asks for (30 per second).
dclips = [(n, 1.0, 1, 2, {(1, 1): [.95, .95 - a, .95], **turn(0, 2, [sw, sw + 10, sw])}) for n, a, sw in [
    ('nut0', .01, -70), ('run0', .04, -40), ('run1', .06, -20), ('jmp0', 0, -10), ('jmp1', .02, 20), ('fal0', 0, 30),
    ('awanut0', .01, -70), ('awarun1', .02, -30), ('awajmp0', .03, -10)]]
dclips += [(n, dur, 0, 1, turn(0, 1, [0, sw, 0])) for n, dur, sw in [
    ('cmb00', 1.0, 60), ('cmb01', 1.0, -60), ('cmb02', 1.2, 90), ('skl1_s', .5, 30), ('skla_s', .6, 45),
    ('itmg0', .8, -80), ('itma0', .7, -100), ('supa00', .5, 20), ('awaskl1_s', .5, -60), ('charsel11', 1.0, 40)]]

def creature(key, bones, centre, ext, clips):
    return model(key, bones, [mesh('body', 0, centre, ext, [.9, .88, .82, 1])], clips)

def spider(key, size):
    bones = [(key + '_root', None, [0, size * .4, 0], Q0)]
    for n in ['l_upperarm01', 'l_upperarm02', 'l_upperarm03', 'l_upperarm04',
              'r_upperarm01', 'r_upperarm02', 'r_upperarm03', 'r_upperarm04']:
        side = 1 if n[0] == 'r' else -1
        # each leg's up points outward from the body, the way the gait reads it
        bones.append((key + '_' + n, key + '_root', [side * size * .3, 0, (int(n[-1]) - 2.5) * size * .3],
                      rot(2, -90 * side)))
    return creature(key, bones, (0, size * .4, 0), (size * .4, size * .25, size * .5),
                    [('walk', .5, 1, 1, {(0, 1): [size * .4, size * .45, size * .4]})])

def flap(name, a):             # dragon: body bob and both wings
    return (name, 1.0, 1, 3, {(0, 1): [.7, .7 + a * .005, .7], **turn(1, 2, [a, -a, a]), **turn(2, 2, [-a, a, -a])})

models = [
    model('Deidara', deidara, dmeshes, dclips),
    spider('Spider', .12), spider('Spider2', .15),
    creature('Bird', [('brd_l_wing', 'brd_root', [-.03, 0, 0], Q0), ('brd_r_wing', 'brd_root', [.03, 0, 0], Q0),
                      ('brd_root', None, [0, 0, 0], Q0)], (0, 0, 0), (.11, .03, .08),
             [('fly', .4, 1, 2, {**turn(0, 2, [30, -30, 30]), **turn(1, 2, [-30, 30, -30])})]),
    creature('Snake', [('snk_root', None, [0, 0, 0], Q0)], (0, .04, 0), (.04, .04, .3),
             [('slither', .6, 1, 1, {(0, 0): [-.03, .03, -.03]})]),
    creature('C3', [('c3_root', None, [0, 0, 0], Q0)], (0, 5.5, 0), (3, 5.5, 2.5),
             [('idle', 1.0, 1, 1, {(0, 1): [0, .2, 0]})]),
    # 22 m wingspan. The saddle is the bone ending in _spine1, at the rider's pelvis height over the
    # ride scale, so the body hangs below the rider; then the head (_head), jaw and tail.
    creature('Dragon', [('drg_spine', 'drg_root', [0, .7, 0], Q0), ('drg_l_wing', 'drg_spine', [-1.5, -.3, 0], Q0),
                        ('drg_r_wing', 'drg_spine', [1.5, -.3, 0], Q0), ('drg_root', None, [0, 0, 0], Q0),
                        ('drg_spine1', 'drg_spine', [0, .57, 0], Q0), ('drg_neck', 'drg_spine', [0, 0, 4], Q0),
                        ('drg_head', 'drg_neck', [0, 1, 2], Q0), ('drg_jaw', 'drg_head', [0, -.4, 1], Q0),
                        ('drg_tail1', 'drg_spine', [0, -1, -4], Q0), ('drg_tail2', 'drg_tail1', [0, 0, -2.5], Q0),
                        ('drg_tail3', 'drg_tail2', [0, 0, -2], Q0)], (0, -1.2, 0), (11, 2.5, 7),
             [flap('awanut0', 20), flap('awarun1', 35), flap('awajmp0', 50)]),
]

def heads(pool): return i(len(pool)) + b''.join(i(len(a), 0) for a in pool)

def planes(pool, kind):        # all words, then plane p holds byte p of every word
    words = b''.join(struct.pack('<%d%s' % (len(a), kind), *a) for a in pool)
    return i(len(words) // 4) + b''.join(words[p::4] for p in range(4))

blob = b'HZP1' + i(1) + heads(floats) + heads(ints) + planes(floats, 'f') + planes(ints, 'i') + i(len(models)) + b''.join(models)
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'DeidaraModels.bin'), 'wb') as fh:
    fh.write(blob)
print(len(blob), 'bytes')
