// Stand-in for Unity's UnityEngine.Video.VideoPlayer: Prepare fetches the url (UnityWebRequest) and reads size, length and
// frame rate from the MP4 header (moov box walk); nothing is decoded. While playing, time advances with Time.deltaTime;
// events are raised on the main thread from Update.
using System;
using System.Text;
using UnityEngine.Networking;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public sealed class VideoPlayer : MonoBehaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted, loopPointReached;
        public event ErrorEventHandler errorReceived;

        string m_Url, headerUrl;
        UnityWebRequest request;
        bool preparing, playRequested;
        int playFrame = -1;
        double m_Time;

        public VideoSource source { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool skipOnDrop { get; set; } = true;
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool canSetTime => true;
        public double length { get; private set; }
        public uint width { get; private set; }
        public uint height { get; private set; }
        public ulong frameCount { get; private set; }
        public float frameRate { get; private set; }
        public long frame => isPrepared ? Math.Min((long)(m_Time * frameRate), (long)frameCount - 1) : -1;

        public string url
        {
            get => m_Url;
            set { if (value == m_Url) return; Stop(); m_Url = value; headerUrl = null; }
        }

        public double time
        {
            get => m_Time;
            // Takes effect at once in this stub; in Unity, setting time starts an asynchronous
            // seek that raises seekCompleted when it finishes.
            set => m_Time = Math.Clamp(value, 0, isPrepared ? length : double.MaxValue);
        }

        public void Prepare()
        {
            if (isPrepared || preparing) return;
            preparing = true;
            if (headerUrl == m_Url) return;
            request = UnityWebRequest.Get(m_Url ?? "");
            request.SendWebRequest();
        }

        public void Play()
        {
            if (!isPrepared) { playRequested = true; Prepare(); return; }
            if (isPlaying) return;
            if (m_Time >= length) m_Time = 0;
            isPlaying = true;
            playFrame = Time.frameCount;
        }

        public void Pause()
        {
            if (!isPrepared) { Prepare(); return; }
            isPlaying = false;
        }

        public void Stop()
        {
            request?.Dispose();
            request = null;
            isPlaying = isPrepared = preparing = playRequested = false;
            m_Time = 0;
        }

        void Start()
        {
            if (playOnAwake && !string.IsNullOrEmpty(m_Url)) Play();
        }

        void OnDestroy() => request?.Dispose();

        void Update()
        {
            if (preparing && (request == null || request.isDone)) FinishPrepare();
            if (!isPlaying || Time.frameCount == playFrame) return;
            m_Time += Time.deltaTime;
            if (m_Time < length) return;
            loopPointReached?.Invoke(this);
            if (isLooping && length > 0) m_Time %= length;
            else { m_Time = length; isPlaying = false; }
        }

        void FinishPrepare()
        {
            var r = request;
            request = null;
            preparing = false;
            string error = null;
            if (r != null)
            {
                bool parsed = false;
                if (r.result == UnityWebRequest.Result.Success) try { parsed = ReadMp4(r.downloadHandler.data); } catch (Exception) { }
                if (r.result != UnityWebRequest.Result.Success) error = $"Cannot read file {m_Url}: {r.error}";
                else if (!parsed) error = $"Cannot read the video header of {m_Url}";
                else headerUrl = m_Url;
                r.Dispose();
            }
            if (error != null) { playRequested = false; errorReceived?.Invoke(this, error); return; }
            isPrepared = true;
            m_Time = Math.Min(m_Time, length);
            prepareCompleted?.Invoke(this);
            if (playRequested) { playRequested = false; Play(); }
        }

        // ISO BMFF: moov/mvhd gives the length; the video trak's tkhd the size, mdhd + stts the frame count and rate.
        bool ReadMp4(byte[] d)
        {
            if (d == null || !Find(d, "moov", 0, d.Length, out int ms, out int me) || !Find(d, "mvhd", ms, me, out int c, out _)) return false;
            bool v1 = d[c] == 1;
            double scale = U32(d, c + (v1 ? 20 : 12)), duration = v1 ? U64(d, c + 24) : U32(d, c + 16);
            for (int pos = ms; Next(d, ref pos, me, out var type, out int ts, out int te);)
            {
                if (type != "trak" || !Find(d, "mdia", ts, te, out int ds, out int de) || !Find(d, "hdlr", ds, de, out int h, out _)
                    || Encoding.ASCII.GetString(d, h + 8, 4) != "vide" || !Find(d, "tkhd", ts, te, out int k, out _)) continue;
                int wOff = k + (d[k] == 1 ? 88 : 76);
                width = U32(d, wOff) >> 16;
                height = U32(d, wOff + 4) >> 16;
                ulong frames = 0;
                if (Find(d, "minf", ds, de, out int ns, out int ne) && Find(d, "stbl", ns, ne, out int bs, out int be) && Find(d, "stts", bs, be, out int s, out _))
                    for (uint i = 0, n = U32(d, s + 4); i < n; i++) frames += U32(d, s + 8 + (int)i * 8);
                double trackSeconds = 0;
                if (Find(d, "mdhd", ds, de, out int m, out _))
                {
                    bool version1 = d[m] == 1;
                    uint timescale = U32(d, m + (version1 ? 20 : 12));
                    if (timescale > 0) trackSeconds = (version1 ? U64(d, m + 24) : U32(d, m + 16)) / (double)timescale;
                }
                length = scale > 0 && duration > 0 ? duration / scale : trackSeconds;
                frameCount = frames;
                frameRate = trackSeconds > 0 ? (float)(frames / trackSeconds) : 0f;
                return width > 0 && height > 0;
            }
            return false;
        }

        static bool Next(byte[] d, ref int pos, int end, out string type, out int start, out int stop)
        {
            type = null;
            start = stop = 0;
            if (pos + 8 > end) return false;
            long size = U32(d, pos);
            int header = 8;
            if (size == 1) { if (pos + 16 > end) return false; size = (long)U64(d, pos + 8); header = 16; }
            else if (size == 0) size = end - pos;
            if (size < header || pos + size > end) return false;
            type = Encoding.ASCII.GetString(d, pos + 4, 4);
            start = pos + header;
            stop = pos + (int)size;
            pos = stop;
            return true;
        }

        static bool Find(byte[] d, string type, int pos, int end, out int start, out int stop)
        {
            while (Next(d, ref pos, end, out var t, out start, out stop)) if (t == type) return true;
            return false;
        }

        static uint U32(byte[] d, int i) => i + 4 <= d.Length ? (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]) : 0;
        static ulong U64(byte[] d, int i) => (ulong)U32(d, i) << 32 | U32(d, i + 4);
    }
}
