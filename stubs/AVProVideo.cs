// Stand-in for the AVPro video player (RenderHeads.Media.AVProVideo), a renderer: not rebuilt. It decodes
// nothing: opening a local MP4 reads its length (mvhd) and video size (tkhd) from the header boxes, and
// playback is a clock that runs at Time.deltaTime.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace RenderHeads.Media.AVProVideo
{
    /// <summary>
    /// Only one path type exists here, while AVPro's own enum also has folder-relative types; every
    /// path is read as absolute or as a URL.
    /// </summary>
    public enum MediaPathType { AbsolutePathOrURL }

    public enum ErrorCode { None, LoadFailed }

    public class MediaPath
    {
        public string Path { get; }
        public MediaPath(string path, MediaPathType pathType) { Path = path; }
    }

    public class MediaPlayerEvent
    {
        public enum EventType
        {
            MetaDataReady, ReadyToPlay, Started, FinishedPlaying, Error, ResolutionChanged,
            Stalled, Unstalled, StartedBuffering, FinishedBuffering
        }

        Action<MediaPlayer, EventType, ErrorCode> calls;
        public void AddListener(Action<MediaPlayer, EventType, ErrorCode> call) => calls += call;
        public void Invoke(MediaPlayer mp, EventType type, ErrorCode code) => calls?.Invoke(mp, type, code);
    }

    public interface IMediaControl
    {
        void Seek(double time);
        double GetCurrentTime();
    }

    public interface IMediaInfo
    {
        double GetDuration();
        int GetVideoWidth();
        int GetVideoHeight();
    }

    public partial class MediaPlayer : MonoBehaviour, IMediaControl, IMediaInfo
    {
        [SerializeField] bool m_Loop;
        [SerializeField] float m_Volume = 1f;
        MediaPlayerEvent events;
        readonly List<(MediaPlayerEvent.EventType, ErrorCode)> pending = new List<(MediaPlayerEvent.EventType, ErrorCode)>();
        internal bool ready;
        bool playing, autoPlay;
        double duration, time;
        int videoWidth, videoHeight;

        public bool Loop { get => m_Loop; set => m_Loop = value; }
        public float AudioVolume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public MediaPlayerEvent Events => events ??= new MediaPlayerEvent();
        public IMediaControl Control => this;
        public IMediaInfo Info => this;

        /// <summary>Reads the header at once; the outcome is raised on the next frame.</summary>
        public bool OpenMedia(MediaPath path, bool autoPlay = true)
        {
            ready = playing = false;
            time = 0;
            pending.Clear();
            this.autoPlay = autoPlay;
            if (!ReadHeader(path.Path))
            {
                pending.Add((MediaPlayerEvent.EventType.Error, ErrorCode.LoadFailed));
                return false;
            }
            foreach (var type in new[] { MediaPlayerEvent.EventType.MetaDataReady, MediaPlayerEvent.EventType.ReadyToPlay,
                MediaPlayerEvent.EventType.ResolutionChanged })
            {
                pending.Add((type, ErrorCode.None));
            }
            return true;
        }

        public void Play()
        {
            if (!ready || playing) return;
            playing = true;
            pending.Add((MediaPlayerEvent.EventType.Started, ErrorCode.None));
        }

        public void Pause() => playing = false;

        void IMediaControl.Seek(double t) => time = Math.Clamp(t, 0, duration);
        double IMediaControl.GetCurrentTime() => time;
        double IMediaInfo.GetDuration() => duration;
        int IMediaInfo.GetVideoWidth() => videoWidth;
        int IMediaInfo.GetVideoHeight() => videoHeight;

        void Update()
        {
            if (playing)
            {
                time += Time.deltaTime;
                if (time >= duration && m_Loop) time = duration > 0 ? time % duration : 0;
                else if (time >= duration)
                {
                    time = duration;
                    playing = false;
                    pending.Add((MediaPlayerEvent.EventType.FinishedPlaying, ErrorCode.None));
                }
            }
            var raised = pending.ToArray();
            pending.Clear();
            foreach (var (type, code) in raised)
            {
                if (type == MediaPlayerEvent.EventType.ReadyToPlay) ready = true;
                Events.Invoke(this, type, code);
                if (type == MediaPlayerEvent.EventType.ReadyToPlay && autoPlay) Play();
            }
        }

        /// <summary>A local file (a path or a file:// URL) whose moov box holds mvhd and a video track's tkhd.</summary>
        bool ReadHeader(string path)
        {
            duration = 0;
            videoWidth = videoHeight = 0;
            if (Uri.TryCreate(path, UriKind.Absolute, out var uri))
            {
                // Any URL that is not a file fails to open here, unlike AVPro, which also streams
                // http and https URLs.
                if (!uri.IsFile) return false;
                path = uri.LocalPath;
            }
            try
            {
                using var stream = File.OpenRead(path);
                ReadBoxes(stream, stream.Length);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return false;
            }
            // An audio-only file fails here because a video size is required, though AVPro plays
            // audio-only media.
            return duration > 0 && videoWidth > 0 && videoHeight > 0;
        }

        void ReadBoxes(Stream s, long end)
        {
            var head = new byte[16];
            while (s.Position + 8 <= end)
            {
                long start = s.Position;
                s.ReadExactly(head, 0, 8);
                long size = BigEndian(head, 0, 4);
                string type = Encoding.ASCII.GetString(head, 4, 4);
                if (size == 1)
                {
                    s.ReadExactly(head, 8, 8);
                    size = BigEndian(head, 8, 8);
                }
                else if (size == 0) size = end - start;
                if (size < s.Position - start || start + size > end) throw new IOException("broken box " + type);
                if (type == "moov" || type == "trak") ReadBoxes(s, start + size);
                else if (type == "mvhd" || type == "tkhd")
                {
                    var body = new byte[start + size - s.Position];
                    s.ReadExactly(body);
                    if (type == "mvhd") ReadMovieHeader(body);
                    // The width and height (16.16 fixed point) end the track header; a sound track's are 0.
                    else if (videoWidth == 0 && body.Length >= 84 && BigEndian(body, body.Length - 8, 4) >= 0x10000)
                    {
                        videoWidth = (int)(BigEndian(body, body.Length - 8, 4) >> 16);
                        videoHeight = (int)(BigEndian(body, body.Length - 4, 4) >> 16);
                    }
                }
                s.Position = start + size;
            }
        }

        /// <summary>Version 0 holds 32-bit times, version 1 64-bit ones; the length is duration / timescale.</summary>
        void ReadMovieHeader(byte[] body)
        {
            bool wide = body[0] == 1;
            int at = wide ? 20 : 12;
            if (body.Length < at + (wide ? 12 : 8)) throw new IOException("short mvhd");
            long scale = BigEndian(body, at, 4);
            long length = BigEndian(body, at + 4, wide ? 8 : 4);
            if (scale > 0) duration = (double)length / scale;
        }

        static long BigEndian(byte[] b, int at, int count)
        {
            long v = 0;
            for (int i = 0; i < count; i++) v = (v << 8) | b[at + i];
            return v;
        }
    }

    /// <summary>Where the player's frames would be resolved to; nothing is drawn into it, but once the
    /// player is ready each frame's resolve makes the texture on the GPU.</summary>
    public partial class ResolveToRenderTexture : MonoBehaviour
    {
        public RenderTexture ExternalTexture { get; set; }

        void Update()
        {
            if (ExternalTexture != null && GetComponent<MediaPlayer>().ready) ExternalTexture.Create();
        }
    }
}
