/*
 * Plays a video from a path or URL as a room item through an AVProVideo MediaPlayer, whose frames
 * are resolved into a RenderTexture shown on the player's RawImage material. Player events drive
 * the loading indicator and start playback, and each non-error event from this player is reported
 * through NativeAPI.unityDidChangePlayerState. While the video plays, a coroutine polls the
 * position every 0.5 s and reports changes together with the duration. A resolution change or a
 * rotation resizes the texture and the view, fits the item to 90% of the parent and moves the
 * close button.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using RenderHeads.Media.AVProVideo;

public class RoomVideo : RoomItem {
    public MediaPlayer videoPlayer;

    RenderTexture renderTexture;
    RawImage videoImage;
    string url;
    int rotateAngle = 0;
    float timeCheckSpan = 0.5f;
    bool isPlaying = false;
    double duration = 0;
    Coroutine timeCoroutine;

    void Start() {
        // A 1×1 placeholder; OnResolutionChanged sets the real size once the video's size is
        // known.
        renderTexture = new RenderTexture(1, 1, 0);
        ResolveToRenderTexture resolve = videoPlayer.GetComponent<ResolveToRenderTexture>();
        resolve.ExternalTexture = renderTexture;

        videoImage = videoPlayer.GetComponent<RawImage>();
        videoImage.material.mainTexture = renderTexture;

        videoPlayer.Events.AddListener(HandleMediaEvent);
    }

    void OnDestroy() {
        // The render texture is not released with the GameObject, so it is destroyed here.
        if (renderTexture != null) {
            Destroy(renderTexture);
        }
    }

    void HandleMediaEvent(MediaPlayer mp, MediaPlayerEvent.EventType eventType, ErrorCode code) {
        // Error events are handled whichever player sent them and are not reported to NativeAPI.
        // All other events are ignored unless they come from videoPlayer.
        if (eventType == MediaPlayerEvent.EventType.Error) {
            Debug.LogError("RoomVideo HandleMediaEvent Error: " + code.ToString());
            isLoading = false;
        } else {
            if (mp != videoPlayer) return;

            // Both ReadyToPlay and Started call Play, but Play starts the time coroutine only when
            // not already playing, so the second call adds none.
            if (eventType == MediaPlayerEvent.EventType.ReadyToPlay) {
                isLoading = false;
                Play();
            } else if (eventType == MediaPlayerEvent.EventType.Started) {
                // duration stays 0 until Started arrives, so time reports sent before then carry
                // 0.
                duration = videoPlayer.Info.GetDuration();//根据元信息得到视频长度
                isLoading = false;
                Play();//自动播放
            } else if (eventType == MediaPlayerEvent.EventType.Stalled) {
                isLoading = true;
            } else if (eventType == MediaPlayerEvent.EventType.Unstalled) {
                isLoading = false;
            } else if (eventType == MediaPlayerEvent.EventType.StartedBuffering) {
                isLoading = true;
            } else if (eventType == MediaPlayerEvent.EventType.FinishedBuffering) {
                isLoading = false;
            } else if (eventType == MediaPlayerEvent.EventType.ResolutionChanged) {
                OnResolutionChanged();
            }
            NativeAPI.unityDidChangePlayerState(itemId, eventType.ToString());
        }
    }

    public void SetVideo(string videoUrl) {
        url = videoUrl;
        isLoading = true;
        videoPlayer.Loop = false;
        MediaPath mPath = new MediaPath(videoUrl, MediaPathType.AbsolutePathOrURL);
        // Opened without auto-play; playback starts from the ReadyToPlay branch of
        // HandleMediaEvent.
        videoPlayer.OpenMedia(mPath, false);
    }

    public void Play() {
        videoPlayer.Play();
        if (!isPlaying) {
            isPlaying = true;
            // Pause stops the coroutine, so a quick Pause and Play leave only one running.
            timeCoroutine = StartCoroutine(SendCurrentTimeCoroutine());
        }
    }
    public void Pause() {
        videoPlayer.Pause();
        isPlaying = false;
        if (timeCoroutine != null) {
            StopCoroutine(timeCoroutine);
        }
    }
    public void Seek(double time) {
        videoPlayer.Control.Seek(time);
    }
    public double GetCurrentTime() {  
        return videoPlayer.Control.GetCurrentTime();
    }
    public float GetVolume() {
        return videoPlayer.AudioVolume;
    }
    public void SetVolume(float volume) {
        videoPlayer.AudioVolume = volume;
    }
    public int GetRotate() {
        return rotateAngle;
    }
    public void SetRotate(int angle) {
        if (angle % 90 != 0) return; // 90度単位でのみ回転できる
        rotateAngle = angle;
        OnResolutionChanged();
    }

    private void OnResolutionChanged() {
        int width = videoPlayer.Info.GetVideoWidth();
        int height = videoPlayer.Info.GetVideoHeight();
        // A created render texture keeps its size, so it is released first; it is made again at
        // the new size when next drawn into.
        renderTexture.Release();
        renderTexture.width = width;
        renderTexture.height = height;
        RectTransform rect = videoPlayer.GetComponent<RectTransform>();
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

        this.transform.localPosition = Vector3.zero;
        this.transform.localScale = Vector3.one;
        this.transform.localRotation = Quaternion.AngleAxis(0, new Vector3(0, 0, 1));
        RectTransform parentRect = this.transform.parent.GetComponent<RectTransform>();
        float maxW = 0;
        float maxH = 0;
        // At 90 or 270 degrees the video's width lies along the parent's height, so the bounds are
        // swapped. Example: with a 1000×800 parent and a 1920×1080 video at 90, maxW is 720 and
        // maxH is 900. That gives scaleX 0.375 and scaleY 0.833, so fitScale is 0.375.
        if (rotateAngle == 0 || rotateAngle == 180) {
            maxW = parentRect.rect.width * 0.9f;
            maxH = parentRect.rect.height * 0.9f;
        } else {
            maxW = parentRect.rect.height * 0.9f;
            maxH = parentRect.rect.width * 0.9f;
        }
        float scaleX = Mathf.Min(1, maxW / width);
        float scaleY = Mathf.Min(1, maxH / height);
        float fitScale = Mathf.Min(scaleX, scaleY);
        transformNode.localPosition = Vector3.zero;
        transformNode.localScale = new Vector3(fitScale, fitScale, 1);
        transformNode.localRotation = Quaternion.AngleAxis(0, new Vector3(0, 0, 1));
        this.itemRect = rect;

        // Only the player's own node is rotated; transformNode was reset to no rotation above, so
        // fit scale and rotation are kept on separate nodes.
        videoPlayer.gameObject.transform.localRotation = Quaternion.AngleAxis(rotateAngle, new Vector3(0, 0, 1));
        float x = 0;
        float y = 0;
        // The close button goes to half the video's size from the origin, with signs chosen per
        // angle; 1920×1080 at 90 gives (960, -540). An angle outside 0, 90, 180 and 270 leaves it
        // at (0, 0).
        if (rotateAngle == 0) {
            x = width * 0.5f;
            y = height * 0.5f; 
        } else if (rotateAngle == 90) {
            x = width * 0.5f;
            y = -height * 0.5f;
        } else if (rotateAngle == 180) {
            x = -width * 0.5f;
            y = -height * 0.5f;
        } else if (rotateAngle == 270) {
            x = -width * 0.5f;
            y = height * 0.5f;
        }
        closeButton.localPosition = new Vector3(x, y, 0);
    }

    IEnumerator SendCurrentTimeCoroutine() {
        // Starting at -1 makes the first reading differ and be sent. After that only changed
        // positions are reported, so a stalled player sends nothing.
        double prevTime = -1;
        while (isPlaying) {
            double time = GetCurrentTime();
            if (prevTime != time) {
                NativeAPI.unityDidChangePlayerTime(itemId, time, duration);
            }
            prevTime = time;
            // The poll interval is timeCheckSpan, and the loop also ends once isPlaying is false.
            yield return new WaitForSeconds(timeCheckSpan);
        }
    }

}
