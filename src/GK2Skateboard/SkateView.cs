/*
 * Draws a skateboard sprite under the player, copying material, sorting layer and scale from the
 * player's largest active sprite renderer. Init must run first: it finds that renderer, adds the
 * sprite and audio components, and picks sprites for the renderer's pixels-per-unit. Each frame,
 * Place lifts the player onto the deck and runs the ollie arc. LateUpdate then matches the board's
 * transform and chooses a side or front frame from the facing direction and the distance
 * travelled. The sheet texture and the per-ppu sprite cache are static, so every board shares
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GK2Skateboard
{
    // Art: 26×22 px per frame; frames 0-1 side view, 2-3 front view.
    class BoardView : MonoBehaviour
    {
        /// <summary>
        /// Frame i is cut from the sheet at x = i * 26, so the four frames span 104 px of the
        /// bottom row.
        /// </summary>
        const int CellW = 26, CellH = 22;
        /// <summary>
        /// A pivot of 0 puts the sprite's pivot on the bottom edge of the cell.
        /// </summary>
        const float SidePivotPx = 0f;
        const float FrontPivotPx = 0f;
        /// <summary>
        /// The wheel frame toggles once for every 6 units added to travelled.
        /// </summary>
        const float PixelsPerFrame = 6f;

        static Texture2D sheet;
        PlayerView playerView;
        SpriteRenderer body, sr;
        Sprite[] sprites;
        float travelled;
        bool facingSide = true, flip;

        const float OllieDuration = 0.5f;
        float ollieT = -1f;          // <0 grounded, else seconds since pop

        SkateAudio audio;
        bool reported;
        float bornAt = -1f;
        public void Ollie()
        {
            // A press while airborne is ignored, so the arc in progress is not restarted.
            if (ollieT >= 0f) return;
            ollieT = 0f;
            audio?.OnOllie();
        }

        public void Init(PlayerView pv)
        {
            playerView = pv;
            sr = gameObject.AddComponent<SpriteRenderer>();
            // If audio setup throws, audio is left null; the board still draws, and every call on
            // it uses ?. instead.
            try { audio = gameObject.AddComponent<SkateAudio>(); audio.Init(); }
            catch (Exception e) { Plugin.Log.LogWarning("Skate audio disabled: " + e.Message); audio = null; }

            body = FindBodyRenderer(pv);
            // With no keeper sprite, 100 ppu is used, and sorting keeps its defaults.
            float ppu = body != null && body.sprite != null ? body.sprite.pixelsPerUnit : 100f;
            sprites = GetSprites(ppu);
            sr.sprite = sprites[0];

            if (body != null)
            {
                sr.sharedMaterial = body.sharedMaterial;
                sr.sortingLayerID = body.sortingLayerID;
                sr.sortingOrder = body.sortingOrder - 1;   // under the keeper
                gameObject.layer = body.gameObject.layer;
                if (Plugin.DebugLog.Value)
                    Plugin.Log.LogInfo($"Board copies '{body.name}': ppu {ppu}, mat '{body.sharedMaterial?.name}', layer {body.sortingLayerName}/{body.sortingOrder}, rot {body.transform.rotation.eulerAngles}, scale {body.transform.lossyScale}");
            }
            else Plugin.Log.LogWarning("No keeper SpriteRenderer found; board uses defaults.");
        }

        static SpriteRenderer FindBodyRenderer(PlayerView pv)
        {
            // Reads the private spriteRenderers list by reflection; if the field or
            // PlayerAnimation is missing, all child renderers are searched instead.
            var spriteRenderers = AccessTools.Field(typeof(PlayerAnimation), "spriteRenderers");
            var list = pv.PlayerAnimation != null
                ? spriteRenderers?.GetValue(pv.PlayerAnimation) as List<SpriteRenderer> : null;
            var candidates = (IEnumerable<SpriteRenderer>)list ?? pv.GetComponentsInChildren<SpriteRenderer>();
            SpriteRenderer best = null;
            float bestArea = 0f;
            foreach (var r in candidates)
            {
                if (r == null || r.sprite == null || !r.gameObject.activeInHierarchy) continue;
                // The largest sprite rect is taken as the body; ties keep the first one found, and
                // null is returned if no renderer is active with a sprite.
                float area = r.sprite.rect.width * r.sprite.rect.height;
                if (area > bestArea) { bestArea = area; best = r; }
            }
            return best;
        }

        // ---- art ----

        static void LoadSheet()
        {
            // The sheet is loaded once and shared by every board.
            if (sheet != null) return;
            sheet = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                name = "GK2Skateboard"
            };
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("GK2Skateboard.skateboard.png"))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                ImageConversion.LoadImage(sheet, ms.ToArray());
            }
            // Point filtering is set again after loading, so the pixel art is sampled without
            // smoothing.
            sheet.filterMode = FilterMode.Point;
        }

        /// <summary>
        /// Boards with equal ppu share the same Sprite objects.
        /// </summary>
        static readonly Dictionary<float, Sprite[]> spritesByPpu = new Dictionary<float, Sprite[]>();

        static Sprite[] GetSprites(float ppu)
        {
            if (spritesByPpu.TryGetValue(ppu, out var cached)) return cached;
            LoadSheet();
            var s = new Sprite[4];
            for (int i = 0; i < 4; i++)
            {
                float pivotY = i < 2 ? SidePivotPx : FrontPivotPx;
                // The pivot is centred horizontally; pivotY / 22 is 0 here, which is the bottom
                // edge.
                s[i] = Sprite.Create(sheet, new Rect(i * CellW, 0, CellW, CellH), new Vector2(0.5f, pivotY / CellH), ppu);
                s[i].name = "Skateboard_" + i;
            }
            spritesByPpu[ppu] = s;
            return s;
        }

        // ---- placement ----

        float ArtPixelWorldY => (body != null ? body.transform.lossyScale.y : 1.6666667f) / sprites[0].pixelsPerUnit;

        // Called after PlayerView.LateUpdate. Lifts the keeper onto the deck
        // and places the board at her ground position, a hair toward the camera.
        public void Place(Vector3 groundPos)
        {
            // px is the world height of one art pixel, for example a scale of 1.6666667 / 100 ppu
            // ≈ 0.0167.
            float px = ArtPixelWorldY;
            float air = 0f;
            if (ollieT >= 0f)
            {
                ollieT += Time.deltaTime;
                // 4t(1 - t) rises to 1 at t = 0.5, and the result is rounded to whole art pixels;
                // with a height of 8, t = 0.25 gives 0.75 × 8 = 6 px.
                float t = ollieT / OllieDuration;
                // On landing, ollieT goes back to -1 and air stays 0 for that frame.
                if (t >= 1f) { ollieT = -1f; audio?.OnLand(); }
                else air = Mathf.Round(4f * t * (1f - t) * Plugin.OllieHeightPx.Value) * px;
            }
            // The keeper rises by ride height plus air; the board rises by air only.
            playerView.transform.position = groundPos + Vector3.up * (Plugin.RideHeightPx.Value * px + air);
            var cam = Camera.main;
            var toward = cam != null ? cam.transform.forward : Vector3.forward;
            // The offset is 0.05 units along the main camera's forward axis, or world forward when
            // there is no main camera.
            transform.position = groundPos + Vector3.up * air + toward * 0.05f;
        }

        void LateUpdate()
        {
            // Does nothing until Init has set playerView.
            if (playerView == null) return;
            if (bornAt < 0f) bornAt = Time.time;
            // Reports once, at least 0.5 s after the first LateUpdate, and only with debug logging
            // on.
            if (!reported && Plugin.DebugLog.Value && Time.time - bornAt > 0.5f)
            {
                reported = true;
                var cam = Camera.main;
                string onScreen = cam != null
                    ? $"board@{cam.WorldToScreenPoint(transform.position)} keeper@{cam.WorldToScreenPoint(playerView.transform.position)}"
                    : "no camera";
                Plugin.Log.LogInfo($"Board check: visible={sr.isVisible} enabled={sr.enabled} sprite={sr.sprite?.name} bounds={sr.bounds} {onScreen}");
            }
            if (body != null)
            {
                transform.rotation = body.transform.rotation;
                // counter the parent's flip; sprite.flipX handles orientation
                var parentScale = transform.parent.lossyScale;
                var childScale = body.transform.lossyScale;
                // Dividing by the parent's lossy scale makes the board's world scale equal the
                // body's. With a parent x of -1 and a body x of -1, local x = 1 / -1 = -1, so the
                // world x is +1.
                transform.localScale = new Vector3(
                    Mathf.Abs(childScale.x) / parentScale.x,
                    childScale.y / parentScale.y,
                    childScale.z / parentScale.z);
                // Sorting is refreshed each frame so the board stays one step under the body.
                sr.sortingOrder = body.sortingOrder - 1;
            }

            var vel = Skate.ScreenVelocity;
            var dir = playerView.GetAnimationDirection();
            // A near-zero direction keeps the previous view and flip.
            if (dir.sqrMagnitude > 0.0001f)
            {
                var d = DirectionExtensions.ConvertFromSignedAngle(Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
                // Flip is set only in side view; up and down switch to the front frames.
                if (d == Direction.Left || d == Direction.Right) { facingSide = true; flip = d == Direction.Right; }
                else if (d == Direction.Up || d == Direction.Down) facingSide = false;
                // other directions keep the current view
            }

            travelled += vel.magnitude * Time.deltaTime * 100f;
            // Screen speed is scaled by 100. For example, travelled = 13 gives 13 / 6 = 2, and 2 &
            // 1 = 0, so frame 0.
            int frame = (int)(travelled / PixelsPerFrame) & 1;
            // Indices 0 and 1 are the side view, 2 and 3 the front view.
            sr.sprite = sprites[(facingSide ? 0 : 2) + frame];
            sr.flipX = facingSide && flip;
        }
    }
}
