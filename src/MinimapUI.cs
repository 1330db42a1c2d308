/*
 * Builds and drives the on-screen map as a Unity UI hierarchy made in code. A screen-space canvas
 * holds a bordered panel, a masking viewport, a rotator and a content rect, and the explored-area
 * texture, door icons and player arrow are placed on the content rect. Build must run once before
 * SetVisible or UpdateLayout. UpdateLayout then recomputes size, position, zoom and legend from
 * the config on each call, switching between a corner minimap centred on the player and a centred
 * overview that fits the revealed area. Content coordinates are metres from the map origin times
 * zoom, so every marker shares one scale.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace InteriorMinimap
{
    internal class MinimapUI
    {
        /// <summary>
        /// Canvas-unit constants: Margin is the gap from the screen corner and also the expanded
        /// arrow size, Border is the inset of background and viewport, and LegendHeight is the
        /// strip reserved under the expanded map.
        /// </summary>
        private const float Margin = 24f;
        private const float Border = 3f;
        private const float LegendHeight = 30f;

        private GameObject root;
        private RectTransform canvasRect;
        private CanvasGroup group;
        private RectTransform panel;
        private Image borderImage;
        private Image backgroundImage;
        private RectTransform viewport;
        private RectTransform rotator;
        private RectTransform content;
        private RawImage mapImage;
        private Image arrow;
        private Text legend;
        private readonly List<Image> doorIcons = new List<Image>();

        private Sprite circleSprite;
        private Sprite arrowSprite;
        /// <summary>
        /// Starts true so that the SetVisible(false) at the end of Build is not skipped by the
        /// no-change check and actually hides the canvas.
        /// </summary>
        private bool visible = true;

        public void Build()
        {
            root = new GameObject("InteriorMinimap.Canvas");
            Object.DontDestroyOnLoad(root);

            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvas with sorting order 5, so it draws over overlay canvases of lower
            // order.
            canvas.sortingOrder = 5;

            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Matching fully on height makes one canvas unit one pixel on a 1080-line screen
            // whatever the width, so the canvas height is always 1080 and sizes set here are 1080p
            // pixels.
            scaler.matchWidthOrHeight = 1f;

            group = root.AddComponent<CanvasGroup>();
            // The map is display-only: the group and every graphic have raycasting off, so clicks
            // pass through.
            group.blocksRaycasts = false;
            group.interactable = false;

            canvasRect = root.GetComponent<RectTransform>();

            circleSprite = MakeCircleSprite();
            arrowSprite = MakeArrowSprite();

            panel = NewRect("Panel", canvasRect);
            borderImage = AddImage(panel, null);

            var background = NewRect("Background", panel);
            // Background is inset by Border on all sides, so the border image behind it shows as a
            // frame.
            Stretch(background, Border, Border, Border, Border);
            backgroundImage = AddImage(background, null);

            viewport = NewRect("Viewport", panel);
            // RectMask2D clips the content to the viewport; the content spans the whole map
            // texture, which is usually far larger than the view.
            viewport.gameObject.AddComponent<RectMask2D>();

            rotator = NewRect("Rotator", viewport);
            // Rotator is a zero-size point at the viewport centre; rotating it turns the map
            // around that centre, which is where mapCenter is placed.
            rotator.anchorMin = new Vector2(0.5f, 0.5f);
            rotator.anchorMax = new Vector2(0.5f, 0.5f);
            rotator.sizeDelta = Vector2.zero;

            content = NewRect("Content", rotator);
            content.anchorMin = new Vector2(0.5f, 0.5f);
            content.anchorMax = new Vector2(0.5f, 0.5f);
            // Pivot at the bottom-left with a centre anchor, so anchoredPosition moves the map
            // origin relative to the viewport centre.
            content.pivot = Vector2.zero;

            var mapRect = NewRect("Map", content);
            Stretch(mapRect, 0f, 0f, 0f, 0f);
            mapImage = mapRect.gameObject.AddComponent<RawImage>();
            mapImage.raycastTarget = false;

            var arrowRect = NewRect("Player", content);
            // The arrow is anchored to the content's bottom-left corner, so its anchoredPosition
            // is simply map metres times zoom.
            PointAnchor(arrowRect);
            arrow = AddImage(arrowRect, arrowSprite);

            var legendRect = NewRect("Legend", panel);
            legendRect.anchorMin = new Vector2(0f, 0f);
            legendRect.anchorMax = new Vector2(1f, 0f);
            legendRect.pivot = new Vector2(0.5f, 0f);
            legendRect.anchoredPosition = new Vector2(0f, Border);
            // Spans the panel width less 18 units of padding and sits 3 units above the bottom,
            // inside the strip that Stretch leaves below the expanded viewport.
            legendRect.sizeDelta = new Vector2(-18f, LegendHeight);
            legend = legendRect.gameObject.AddComponent<Text>();
            legend.font = LoadFont();
            legend.fontSize = 18;
            legend.alignment = TextAnchor.MiddleCenter;
            legend.supportRichText = true;
            legend.raycastTarget = false;
            legend.color = new Color(0.85f, 1f, 0.9f);

            SetVisible(false);
        }

        public void SetVisible(bool value)
        {
            // Does nothing before Build or when the state is unchanged.
            if (root == null || visible == value) return;
            visible = value;
            root.SetActive(value);
        }

        public void Destroy()
        {
            // Destroying root removes the whole hierarchy; nulling it makes later SetVisible calls
            // return early.
            if (root != null) Object.Destroy(root);
            root = null;
        }

        /// <summary>
        /// Player and door world positions become map space by subtracting the map origin on X and
        /// Z, and Unity's world Z becomes the UI's Y axis.
        /// </summary>
        public void UpdateLayout(InteriorMap map, Texture2D texture, Vector3 playerPos, float yaw, bool expanded, List<DoorMarker> doors)
        {
            if (mapImage.texture != texture) mapImage.texture = texture;

            // Colours are re-parsed on every call, so a changed config string shows on the next
            // call; the fallbacks apply when a string does not parse.
            Color mainColor = Plugin.ParseColor(Plugin.MainEntranceColor.Value, new Color(0.63f, 0.25f, 1f));
            Color fireColor = Plugin.ParseColor(Plugin.FireExitColor.Value, new Color(1f, 0.16f, 0.16f));
            arrow.color = Plugin.ParseColor(Plugin.PlayerColor.Value, new Color(1f, 0.9f, 0.36f));

            Vector2 playerMap = new Vector2(playerPos.x - map.OriginX, playerPos.z - map.OriginZ);

            float contentW, contentH, zoom;
            Vector2 mapCenter;
            float iconSize;
            float arrowSize;

            if (!expanded)
            {
                float size = Plugin.MinimapSize.Value;
                Vector2 corner = CornerAnchor(Plugin.Corner.Value);
                panel.anchorMin = panel.anchorMax = panel.pivot = corner;
                // Margin is pushed inward from whichever edges the anchor touches: TopRight (1,1)
                // gives (-24,-24) and BottomLeft (0,0) gives (24,24).
                panel.anchoredPosition = new Vector2(corner.x > 0.5f ? -Margin : Margin, corner.y > 0.5f ? -Margin : Margin);
                panel.sizeDelta = new Vector2(size, size);

                Stretch(viewport, Border, Border, Border, Border);
                // Compact content is square; with Size 240 it is 240 - 6 = 234 units, and the zoom
                // comes straight from the config as pixels per metre.
                contentW = contentH = size - Border * 2f;
                zoom = Plugin.MinimapZoom.Value;
                mapCenter = playerMap;

                // With RotateWithPlayer the map turns by yaw while the arrow below turns by -yaw,
                // so the two cancel and the arrow stays pointing up.
                rotator.localEulerAngles = new Vector3(0f, 0f, Plugin.RotateWithPlayer.Value ? yaw : 0f);
                legend.enabled = false;
                group.alpha = Plugin.Opacity.Value;
                iconSize = 12f;
                arrowSize = 20f;
            }
            else
            {
                float mapMinX, mapMinZ, mapMaxX, mapMaxZ;
                // Revealed bounds are cell indices in the same origin-relative space as playerMap;
                // the +1 on the max adds the far edge of the last cell, so RevMinX 4 and RevMaxX 9
                // with CellSize 0.5 give 2 m to 5 m.
                if (map.AnyRevealed)
                {
                    mapMinX = map.RevMinX * map.CellSize;
                    mapMinZ = map.RevMinZ * map.CellSize;
                    mapMaxX = (map.RevMaxX + 1) * map.CellSize;
                    mapMaxZ = (map.RevMaxZ + 1) * map.CellSize;
                }
                else
                {
                    // With nothing revealed the bounds collapse to the player's point, and the 40
                    // m minimum span below still gives a view around the player.
                    mapMinX = mapMaxX = playerMap.x;
                    mapMinZ = mapMaxZ = playerMap.y;
                }

                // Adds 10 m of padding and never goes below 40 m per axis, so a tiny explored area
                // is not stretched across the whole panel.
                float worldSpanX = Mathf.Max(mapMaxX - mapMinX + 10f, 40f);
                float worldSpanZ = Mathf.Max(mapMaxZ - mapMinZ + 10f, 40f);
                mapCenter = new Vector2((mapMinX + mapMaxX) * 0.5f, (mapMinZ + mapMaxZ) * 0.5f);

                // Falls back to the reference size while the canvas rect has not yet been laid out
                // and reports no size.
                float canvasW = canvasRect.rect.width > 1f ? canvasRect.rect.width : 1920f;
                float canvasH = canvasRect.rect.height > 1f ? canvasRect.rect.height : 1080f;

                float panelH = canvasH * Plugin.ExpandedScreenFraction.Value;
                // At height 1080 with ScreenFraction 0.85 the panel is 918 units high and the
                // content 918 - 6 - 30 = 882.
                contentH = panelH - Border * 2f - LegendHeight;
                // Width follows the explored area's aspect ratio, clamped between 420 and 92% of
                // the canvas width less the border.
                contentW = Mathf.Clamp(contentH * (worldSpanX / worldSpanZ), 420f, canvasW * 0.92f - Border * 2f);
                float panelW = contentW + Border * 2f;

                panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
                panel.anchoredPosition = Vector2.zero;
                panel.sizeDelta = new Vector2(panelW, panelH);

                Stretch(viewport, Border, Border + LegendHeight, Border, Border);
                // Zoom fits both axes and is capped at 16 pixels per metre; with 882-unit content
                // and a 40 m span on each axis, 882 / 40 = 22.05, so the cap gives 16.
                zoom = Mathf.Min(contentW / worldSpanX, contentH / worldSpanZ, 16f);

                rotator.localEulerAngles = Vector3.zero;
                group.alpha = 1f;
                iconSize = 16f;
                arrowSize = Margin;
                legend.enabled = true;
                // Rich-text legend: ToHtmlStringRGB gives the colours without alpha, and the
                // toggle key appears under its enum name.
                legend.text = string.Format(
                    "<color=#{0}>■ {1}</color>     <color=#{2}>■ {3}</color>     [{4}] {5}",
                    ColorUtility.ToHtmlStringRGB(mainColor), Plugin.MainEntranceLabel.Value,
                    ColorUtility.ToHtmlStringRGB(fireColor), Plugin.FireExitLabel.Value,
                    Plugin.ToggleKey.Value, Plugin.CloseLabel.Value);
            }

            borderImage.color = new Color(0.45f, 1f, 0.6f, 0.9f);
            backgroundImage.color = new Color(0.01f, 0.04f, 0.02f, expanded ? 0.92f : 0.78f);

            // Content is sized to the whole map area at the chosen zoom, so the texture stretched
            // over it keeps a scale of zoom units per metre.
            content.sizeDelta = new Vector2(map.WorldWidth * zoom, map.WorldHeight * zoom);
            // Shifts the content so the map point mapCenter lands on the rotator's centre;
            // mapCenter (10, 5) at zoom 7 moves it by (-70, -35).
            content.anchoredPosition = -mapCenter * zoom;

            var arrowRect = arrow.rectTransform;
            arrowRect.anchoredPosition = playerMap * zoom;
            arrowRect.sizeDelta = new Vector2(arrowSize, arrowSize);
            arrowRect.localEulerAngles = new Vector3(0f, 0f, -yaw);
            // Door icons are added to the content after the arrow, so the arrow is moved to last
            // sibling on each call to keep it drawn on top.
            arrowRect.SetAsLastSibling();

            // Icons are pooled: the list only grows, and any icon past doors.Count or belonging to
            // an unrevealed door is disabled rather than destroyed.
            EnsureDoorIcons(doors.Count);
            for (int i = 0; i < doorIcons.Count; i++)
            {
                Image icon = doorIcons[i];
                bool show = i < doors.Count && doors[i].Revealed;
                if (icon.enabled != show) icon.enabled = show;
                if (!show) continue;

                var door = doors[i];
                icon.color = door.IsMain ? mainColor : fireColor;
                icon.rectTransform.anchoredPosition = new Vector2(door.Position.x - map.OriginX, door.Position.z - map.OriginZ) * zoom;
                icon.rectTransform.sizeDelta = new Vector2(iconSize, iconSize);
            }
        }

        private void EnsureDoorIcons(int count)
        {
            // New icons use the shared circle sprite and the same bottom-left point anchor as the
            // arrow.
            while (doorIcons.Count < count)
            {
                var rect = NewRect("Door", content);
                PointAnchor(rect);
                doorIcons.Add(AddImage(rect, circleSprite));
            }
        }

        private static Vector2 CornerAnchor(MinimapCorner corner)
        {
            // Any value other than the three listed cases, including TopRight, anchors to the
            // top-right.
            switch (corner)
            {
                case MinimapCorner.TopLeft:
                    return new Vector2(0f, 1f);
                case MinimapCorner.BottomRight:
                    return new Vector2(1f, 0f);
                case MinimapCorner.BottomLeft:
                    return new Vector2(0f, 0f);
                default:
                    return new Vector2(1f, 1f);
            }
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = 5; // UI
            var rect = go.GetComponent<RectTransform>();
            // worldPositionStays false keeps the local values, so they are read relative to the
            // new parent.
            rect.SetParent(parent, false);
            return rect;
        }

        private static void Stretch(RectTransform r, float left, float bottom, float right, float top)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            // Offsets are insets from each edge; offsetMax is measured from the top-right corner,
            // hence the negation, so Border 3 leaves a 3-unit margin on every side.
            r.offsetMin = new Vector2(left, bottom);
            r.offsetMax = new Vector2(-right, -top);
        }

        private static void PointAnchor(RectTransform r)
        {
            r.anchorMin = r.anchorMax = Vector2.zero;
            r.pivot = new Vector2(0.5f, 0.5f);
        }

        private static Image AddImage(RectTransform r, Sprite sprite)
        {
            var image = r.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.raycastTarget = false;
            return image;
        }

        private static Font LoadFont()
        {
            Font font = null;
            // Tries one built-in font name and then another, swallowing the exception when a name
            // is not present in the running engine; the result can still be null.
            try { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
            if (font == null)
            {
                try { font = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { }
            }
            return font;
        }

        private static Sprite MakeCircleSprite()
        {
            const int size = 64;
            var tex = NewTexture(size);
            var pixels = new Color32[size * size];
            // Centre is 31.5, so distances are measured to the middle of the 64-pixel grid.
            float center = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                    // Alpha fades from 1 to 0 across one pixel around radius 31.5 for a smooth
                    // edge, while shade is white inside radius 23.5 and black beyond 24.5, leaving
                    // a dark ring about 8 pixels wide; d = 20 is opaque white, d = 28 opaque black
                    // and d = 32 transparent.
                    float alpha = Mathf.Clamp01((size * 0.5f - 0.5f) - d);
                    float rim = Mathf.Clamp01((size * 0.5f - 8.5f) - d);
                    // Image tints by multiplying, so the white centre takes the door colour while
                    // the black ring stays black.
                    byte shade = (byte)(255f * rim);
                    pixels[y * size + x] = new Color32(shade, shade, shade, (byte)(255f * alpha));
                }
            }
            tex.SetPixels32(pixels);
            // Apply uploads without mipmaps and marks the texture no longer readable, dropping its
            // CPU-side copy.
            tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        private static Sprite MakeArrowSprite()
        {
            const int size = 64;
            var tex = NewTexture(size);
            var pixels = new Color32[size * size];
            // Points in texture pixels: the tip at the top and the notch between the two base
            // corners form a chevron pointing up (+Y), which the -yaw rotation then turns.
            Vector2 tip = new Vector2(32f, 60f);
            Vector2 left = new Vector2(8f, 6f);
            Vector2 notch = new Vector2(32f, 20f);
            Vector2 right = new Vector2(56f, 6f);

            // The white fill is the same shape shrunk around its center, so the full
            // shape shows as a dark outline around it.
            Vector2 outlineCenter = new Vector2(32f, 30f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Samples the pixel centre.
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    // Pushing the sample 1.18 times farther from the centre makes the fill test
                    // pass only for points about 85% as far out; a pixel 10 units from the centre
                    // is tested at 11.8.
                    Vector2 scaled = outlineCenter + (p - outlineCenter) * 1.18f;

                    bool inFill = InArrow(scaled, tip, left, notch, right);
                    bool inOutline = InArrow(p, tip, left, notch, right);
                    if (inFill) pixels[y * size + x] = new Color32(255, 255, 255, 255);
                    else if (inOutline) pixels[y * size + x] = new Color32(10, 10, 10, 255);
                    else pixels[y * size + x] = new Color32(0, 0, 0, 0);
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        private static bool InArrow(Vector2 p, Vector2 tip, Vector2 left, Vector2 notch, Vector2 right)
        {
            // The chevron is concave, so it is split into two triangles that share the
            // tip-to-notch edge.
            return InTriangle(p, tip, left, notch) || InTriangle(p, tip, notch, right);
        }

        private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = Sign(p, a, b);
            float d2 = Sign(p, b, c);
            float d3 = Sign(p, c, a);
            bool hasNeg = d1 < 0f || d2 < 0f || d3 < 0f;
            bool hasPos = d1 > 0f || d2 > 0f || d3 > 0f;
            // A point is inside when the three cross products do not have mixed signs; zeros count
            // as either sign, so edge points are inside and either winding works.
            return !(hasNeg && hasPos);
        }

        private static float Sign(Vector2 p1, Vector2 p2, Vector2 p3)
        {
            // 2D cross product of (p1 - p3) and (p2 - p3); its sign tells which side of the line
            // through p2 and p3 the point p1 lies on.
            return (p1.x - p3.x) * (p2.y - p3.y) - (p2.x - p3.x) * (p1.y - p3.y);
        }

        private static Texture2D NewTexture(int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // Clamp stops bilinear filtering from blending opposite edges when the sprite is
            // scaled.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            return texture;
        }
    }
}
