using System.Collections.Generic;
using UnityEngine;

namespace GltfPointer
{
    /// <summary>
    /// Phát clip của một mô hình: song song và từng clip một. Gắn vào thân
    /// mô hình; mọi clip được bind lúc load, kể cả clip không ai dùng tới.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ModelAnimationPlayer : MonoBehaviour
    {
        /// <summary>Một kênh phát — một clip của mô hình.</summary>
        public sealed class Channel
        {
            /// <summary>Tên clip trong GLB.</summary>
            public string Name { get; internal set; }
            /// <summary>
            /// A channel built only from a legacy state has an empty track list, so LateUpdate
            /// writes nothing for it.
            /// </summary>
            internal List<PointerTrack> Tracks;
            /// <summary>
            /// This is null when no legacy state could be matched. Every caller checks for that
            /// before touching it.
            /// </summary>
            internal AnimationState State;
            /// <summary>Độ dài clip theo giây.</summary>
            public float Duration { get; internal set; }
            /// <summary>Đang được phát.</summary>
            public bool Active { get; internal set; }
            /// <summary>Đang chạy thời gian.</summary>
            public bool Playing { get; internal set; }
            public bool Loop { get; internal set; }
            /// <summary>Vị trí hiện tại, giây.</summary>
            public float Time { get; internal set; }
            /// <summary>Xong (chỉ clip chạy một lần).</summary>
            public bool Finished => !Loop && Duration > 0f && Time >= Duration;
            /// <summary>Tiến độ 0→1.</summary>
            public float Progress => Duration > 0f ? Mathf.Clamp01(Time / Duration) : 0f;
            internal bool Dirty;
        }

        /// <summary>
        /// This multiplier applies to every channel's time in Update.
        /// </summary>
        [SerializeField] float speed = 1f;
        readonly List<Channel> channels = new();

        /// <summary>Tất cả kênh của mô hình, theo thứ tự bind (= thứ tự clip).</summary>
        public IReadOnlyList<Channel> Channels => channels;
        /// <summary>Dừng toàn bộ thời gian của mô hình.</summary>
        public bool Paused { get; set; }

        /// <summary>Bind mọi clip. <paramref name="pointerClips"/> là phần tô màu/nháy;
        /// <paramref name="legacy"/> là khung xương, bind nguyên mẻ. Hai bên ghép theo tên.</summary>
        public void Init(IReadOnlyList<PointerAnimationClip> pointerClips, Animation legacy)
        {
            // Calling Init again discards all existing channels and their play state.
            channels.Clear();
            var legacies = new List<AnimationState>();
            if (legacy != null)
            {
                // Automatic play is turned off so the Animation component does not start a clip on
                // its own; only Restart enables states.
                legacy.playAutomatically = false;
                foreach (AnimationState state in legacy)
                {
                    legacies.Add(state);
                }
            }

            if (pointerClips != null && pointerClips.Count > 0)
            {
                for (var i = 0; i < pointerClips.Count; i++)
                {
                    PointerAnimationClip pointer = pointerClips[i];
                    // Matching is by name first. If that fails and both sides have the same number
                    // of clips, the clip at the same position is used instead.
                    AnimationState state = legacy != null ? legacy[pointer.Name] : null;
                    if (state == null && legacies.Count == pointerClips.Count)
                    {
                        state = legacies[i];
                    }
                    channels.Add(new Channel
                    {
                        Name = pointer.Name,
                        Duration = pointer.Duration,
                        Tracks = pointer.Tracks,
                        State = state,
                    });
                }
            }
            else
            {
                // When there are no pointer clips, each legacy state becomes its own channel.
                foreach (AnimationState state in legacies)
                {
                    channels.Add(new Channel
                    {
                        Name = state.name,
                        Duration = state.length,
                        Tracks = new List<PointerTrack>(),
                        State = state,
                    });
                }
            }

            for (var i = 0; i < channels.Count; i++)
            {
                AnimationState state = channels[i].State;
                if (state == null)
                {
                    continue;
                }
                // Mỗi clip một layer, trọng số 1; thời gian do Update đặt tay.
                state.layer = i;
                // With a speed of 0, Unity never moves the state's time. Update and SetTimeAll set
                // it by hand, and ClampForever holds the last pose when the time reaches the end.
                state.weight = 1f;
                state.speed = 0f;
                state.wrapMode = WrapMode.ClampForever;
                state.enabled = false;
            }
        }

        /// <summary>Kênh theo tên.</summary>
        public Channel Find(string clipName) => channels.Find(channel => channel.Name == clipName);

        /// <summary>Phát mọi clip từ đầu, đồng bộ.</summary>
        public void PlayAll(bool loop)
        {
            foreach (Channel channel in channels)
            {
                Restart(channel, loop);
            }
        }

        /// <summary>Phát riêng một clip, các clip khác ngừng.</summary>
        public Channel PlayOnly(string clipName, bool loop)
        {
            Channel target = null;
            foreach (Channel channel in channels)
            {
                // Only the first channel with a matching name is restarted. Any duplicates with
                // that name are stopped. If nothing matches, every channel is stopped and null is
                // returned.
                if (channel.Name == clipName && target == null)
                {
                    target = channel;
                    Restart(channel, loop);
                }
                else
                {
                    Stop(channel);
                }
            }
            return target;
        }

        /// <summary>Chạy một kênh từ đầu.</summary>
        public void Restart(Channel channel, bool loop)
        {
            channel.Active = true;
            channel.Playing = true;
            channel.Loop = loop;
            channel.Time = 0f;
            channel.Dirty = true;
            if (channel.State != null)
            {
                channel.State.enabled = true;
                channel.State.time = 0f;
            }
        }

        /// <summary>Dừng một kênh.</summary>
        public void Stop(Channel channel)
        {
            channel.Active = false;
            channel.Playing = false;
            if (channel.State != null)
            {
                channel.State.enabled = false;
            }
        }

        /// <summary>Dừng hoặc tiếp tục chạy thời gian của một kênh.</summary>
        public void SetPlaying(Channel channel, bool playing)
        {
            // A stopped channel stays stopped, so resuming has no effect until Restart is called.
            if (channel.Active)
            {
                channel.Playing = playing;
            }
        }

        /// <summary>Dừng hoặc tiếp tục chạy thời gian của mọi kênh đang phát.</summary>
        public void SetPlayingAll(bool playing)
        {
            foreach (Channel channel in channels)
            {
                SetPlaying(channel, playing);
            }
        }

        /// <summary>Vặn mọi kênh đang phát tới giây đánh dấu tương ứng.</summary>
        public void SetTimeAll(float time)
        {
            foreach (Channel channel in channels)
            {
                if (!channel.Active)
                {
                    continue;
                }
                // A channel with zero duration is always held at time 0.
                channel.Time = channel.Duration > 0f ? Mathf.Clamp(time, 0f, channel.Duration) : 0f;
                channel.Dirty = true;
                if (channel.State != null)
                {
                    channel.State.time = channel.Time;
                }
            }
        }

        void Update()
        {
            if (Paused)
            {
                return;
            }
            foreach (Channel channel in channels)
            {
                if (!channel.Active || !channel.Playing)
                {
                    continue;
                }
                channel.Time += Time.deltaTime * speed;
                if (channel.Duration > 0f)
                {
                    if (channel.Loop)
                    {
                        // For example, a time of 2.3 with a duration of 2 wraps to 0.3.
                        channel.Time = Mathf.Repeat(channel.Time, channel.Duration);
                    }
                    else if (channel.Time >= channel.Duration)
                    {
                        // The channel stays Active, so LateUpdate keeps applying the last frame.
                        channel.Time = channel.Duration;
                        channel.Playing = false;
                    }
                }
                channel.Dirty = true;
                if (channel.State != null)
                {
                    channel.State.time = channel.Time;
                }
            }
        }

        // Sau toàn bộ lớp cử xương trong LateUpdate, ghi đè màu và nháy.
        void LateUpdate()
        {
            foreach (Channel channel in channels)
            {
                if (!channel.Active)
                {
                    continue;
                }
                // Giữ nguyên giá trị đã ghi ở khung trước khi thời gian đứng
                // yên (tua dừng, hoặc clip ngừng đúng một mốc có cả hai mẻ).
                bool moved = channel.Dirty;
                channel.Dirty = false;
                foreach (PointerTrack track in channel.Tracks)
                {
                    // Tracks flagged OverridesLegacy are written every frame even when time has
                    // not moved. Other tracks are written only after the time has changed.
                    if (moved || track.OverridesLegacy)
                    {
                        track.Apply(channel.Time);
                    }
                }
            }
        }
    }
}
