/*
 * Reads a baked model file into a dictionary of models keyed by string. The layout is read
 * strictly in order: four magic bytes and a version, a length and stride table for the float pool
 * and then the int pool, then the two pools as byte planes, then the model records. Each pool is
 * rebuilt in place slice by slice and copied into its own array. Model records never hold bulk
 * data themselves; meshes and animation tracks name pool slices by index. Clips expand each bone
 * channel into one pose per frame, and any byte left after the last model rejects the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DeidaraMod
{
    // Loader for the baked model blob (DeidaraModels.bin). One contiguous float pool and one int pool: every
    // array in the model is a slice of it, delta-coded with its own stride. Each bone track has ten channels
    // (position, rotation, scale), each either a constant or a float slice with one value per frame.
    public static class DeidaraPack
    {
        public static Dictionary<string, ModelData> Load(string file)
        {
            // The whole file is held in memory, which lets the final check compare the reader
            // position against the blob length.
            var blob = File.ReadAllBytes(file);
            // The stream is read-only, and ReadString expects length-prefixed UTF-8 strings.
            using (var r = new BinaryReader(new MemoryStream(blob, false), Encoding.UTF8))
            {
                // The checks short-circuit, so reading stops at the first mismatched magic byte.
                if (r.ReadByte() != 'H' || r.ReadByte() != 'Z' || r.ReadByte() != 'P' || r.ReadByte() != '1')
                    throw new InvalidDataException("DeidaraModels.bin: bad magic");
                int version = r.ReadInt32();
                if (version != 1) throw new InvalidDataException("DeidaraModels.bin: version " + version);

                // The float table is read before the int table, and both come before either pool;
                // this order has to match the writer's.
                ReadHeads(r, out var fLen, out var fStride);
                ReadHeads(r, out var iLen, out var iStride);
                // Both pools arrive as raw 32-bit words; the float pool becomes floats only
                // through the byte copy below.
                var fWords = ReadPlanes(r);
                var iWords = ReadPlanes(r);

                var floats = new float[fLen.Length][];
                int cursor = 0;
                for (int i = 0; i < fLen.Length; i++)
                {
                    // Slices sit back to back, so cursor is the running sum of earlier lengths.
                    // With lengths 6 and 4, the second slice starts at word 6. The lengths must
                    // sum to no more than the word count.
                    Undelta(fWords, cursor, fLen[i], fStride[i]);
                    var slice = new float[fLen[i]];
                    // BlockCopy moves bytes, so each word's bit pattern becomes a float unchanged
                    // rather than being converted numerically. Offsets are in bytes, hence the
                    // factor of 4.
                    Buffer.BlockCopy(fWords, cursor * 4, slice, 0, fLen[i] * 4);
                    floats[i] = slice;
                    cursor += fLen[i];
                }
                // The int pool is decoded the same way, with its own cursor starting from zero.
                var ints = new int[iLen.Length][];
                cursor = 0;
                for (int i = 0; i < iLen.Length; i++)
                {
                    Undelta(iWords, cursor, iLen[i], iStride[i]);
                    var slice = new int[iLen[i]];
                    Buffer.BlockCopy(iWords, cursor * 4, slice, 0, iLen[i] * 4);
                    ints[i] = slice;
                    cursor += iLen[i];
                }

                var models = new Dictionary<string, ModelData>();
                int count = r.ReadInt32();
                for (int m = 0; m < count; m++)
                {
                    string key = r.ReadString();
                    var model = new ModelData();
                    // The parent index is stored as read; nothing here checks it against the bone
                    // count.
                    model.bones = new BoneData[r.ReadInt32()];
                    for (int i = 0; i < model.bones.Length; i++)
                    {
                        var b = new BoneData { name = r.ReadString(), parent = r.ReadInt32() };
                        // Rest poses are inline: 3 position, 4 rotation and 3 scale floats, none
                        // taken from the pools.
                        b.rest = new PoseData { p = Floats(r, 3), q = Floats(r, 4), s = Floats(r, 3) };
                        model.bones[i] = b;
                    }
                    model.meshes = new MeshData[r.ReadInt32()];
                    for (int i = 0; i < model.meshes.Length; i++)
                    {
                        var mesh = new MeshData { name = r.ReadString() };
                        // A zero flag byte means no texture string follows, and texture stays
                        // null.
                        if (r.ReadByte() != 0) mesh.texture = r.ReadString();
                        // The color carries its own length, so it may have any number of
                        // components.
                        mesh.color = Floats(r, r.ReadInt32());
                        // Each attribute is a pool index read in the fixed order v, n, uv, bw, bi,
                        // tri. A negative index gives null, and two meshes naming one index share
                        // the same array.
                        mesh.v = SliceF(floats, r.ReadInt32()); mesh.n = SliceF(floats, r.ReadInt32());
                        mesh.uv = SliceF(floats, r.ReadInt32()); mesh.bw = SliceF(floats, r.ReadInt32());
                        mesh.bi = SliceI(ints, r.ReadInt32());
                        mesh.tri = SliceI(ints, r.ReadInt32());
                        model.meshes[i] = mesh;
                    }
                    model.clips = new ClipData[r.ReadInt32()];
                    for (int i = 0; i < model.clips.Length; i++)
                    {
                        var clip = new ClipData { name = r.ReadString(), duration = r.ReadSingle(),
                                                  loop = r.ReadByte() != 0 };
                        // The per-frame bone count comes from the clip record, not from
                        // model.bones.
                        int frames = r.ReadInt32(), bones = r.ReadInt32();
                        clip.frames = new FrameData[frames];
                        for (int f = 0; f < frames; f++)
                        {
                            // Every pose is allocated up front so the channel loop below can write
                            // each value by index.
                            var frame = new FrameData { bones = new PoseData[bones] };
                            for (int b = 0; b < bones; b++)
                                frame.bones[b] = new PoseData { p = new float[3], q = new float[4], s = new float[3] };
                            clip.frames[f] = frame;
                        }
                        // Channels 0-2 fill position, 3-6 rotation and 7-9 scale. For example,
                        // channel 5 writes q[2].
                        for (int b = 0; b < bones; b++)
                            for (int ch = 0; ch < 10; ch++)
                            {
                                byte mode = r.ReadByte();
                                float constant = 0f; float[] track = null;
                                // Mode 0 means one constant follows. Any other mode byte means a
                                // pool index follows, and that slice must have exactly one value
                                // per frame.
                                if (mode == 0) constant = r.ReadSingle();
                                else
                                {
                                    // This index goes straight into the pool, so unlike mesh
                                    // attributes a negative value throws instead of giving null.
                                    track = floats[r.ReadInt32()];
                                    if (track.Length != frames)
                                        throw new InvalidDataException("DeidaraModels.bin: track length " + clip.name);
                                }
                                for (int f = 0; f < frames; f++)
                                {
                                    var pose = clip.frames[f].bones[b];
                                    float v = track == null ? constant : track[f];
                                    if (ch < 3) pose.p[ch] = v;
                                    else if (ch < 7) pose.q[ch - 3] = v;
                                    else pose.s[ch - 7] = v;
                                }
                            }
                        model.clips[i] = clip;
                    }
                    // A repeated key replaces the model read earlier.
                    models[key] = model;
                }
                if (r.BaseStream.Position != blob.Length)
                    throw new InvalidDataException("DeidaraModels.bin: trailing bytes");
                return models;
            }
        }

        /// <summary>
        /// A count is followed by interleaved pairs of length and stride.
        /// </summary>
        static void ReadHeads(BinaryReader r, out int[] len, out int[] stride)
        {
            int n = r.ReadInt32();
            len = new int[n]; stride = new int[n];
            for (int i = 0; i < n; i++) { len[i] = r.ReadInt32(); stride[i] = r.ReadInt32(); }
        }

        // Stream-of-planes shuffle undone: plane p of a w-word blob holds byte p of every word; recompose in place.
        static uint[] ReadPlanes(BinaryReader r)
        {
            int words = r.ReadInt32();
            var bytes = r.ReadBytes(words * 4);
            // ReadBytes returns fewer bytes at the end of the stream, so a short array means the
            // file is truncated.
            if (bytes.Length != words * 4) throw new EndOfStreamException("DeidaraModels.bin");
            var w = new uint[words];
            // Plane 0 supplies the lowest byte. With 2 words, word 0 is built from bytes 0, 2, 4
            // and 6, from low byte to high.
            for (int i = 0; i < words; i++)
                w[i] = (uint)bytes[i] | (uint)bytes[words + i] << 8
                     | (uint)bytes[2 * words + i] << 16 | (uint)bytes[3 * words + i] << 24;
            return w;
        }

        // Inverse of the writer's delta coding: each word becomes the running sum of its stride lane.
        static void Undelta(uint[] w, int start, int length, int stride)
        {
            // A stride of zero or less leaves the slice exactly as stored.
            if (stride <= 0) return;
            // The loop ascends, so each word adds a value that has already been restored; with
            // stride 1, stored 5, 2, 3 becomes 5, 7, 10. The sums are unsigned integer additions
            // on raw bits, even for the float pool.
            for (int i = start + stride; i < start + length; i++) w[i] += w[i - stride];
        }

        static float[] Floats(BinaryReader r, int n)
        {
            var a = new float[n];
            for (int i = 0; i < n; i++) a[i] = r.ReadSingle();
            return a;
        }

        /// <summary>
        /// Returns the pool's own array, not a copy.
        /// </summary>
        static float[] SliceF(float[][] pool, int index) => index < 0 ? null : pool[index];
        static int[] SliceI(int[][] pool, int index) => index < 0 ? null : pool[index];
    }
}
