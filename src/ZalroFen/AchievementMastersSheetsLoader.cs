/*
 * Turns spreadsheet rows into AchievementMaster entries. The loader subclass only supplies key
 * names, a default range and a parse hook, and the static parser does the work. For each row,
 * Parse finds every field by trying several header spellings. It converts cells with lenient int,
 * bool and enum parsers that fall back to a default on unreadable input, and it loads icons from
 * Resources by path. A row never fails as a whole: a bad cell only leaves that field at its
 * default or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ZalroFen
{
    /// <summary>
    /// 実績マスタ <c>AchievementMasters</c> 用の具体 Loader。
    ///
    /// <see cref="BaseSheetMasterLoader{TContainer, TData}"/> を継承して
    /// PrefKey・Range とパーサだけを差し替える。
    /// </summary>
    public class AchievementMastersSheetsLoader : BaseSheetMasterLoader<AchievementMasters, AchievementMaster>
    {
        protected override string PrefKeySheetId => "AchievementMasters_SheetId";

        protected override string PrefKeyApiKey => "AchievementMasters_Api";

        protected override string PrefKeyRange => "AchievementMasters_Range";

        /// <summary>
        /// The default range covers columns A to Z of the sheet named AchievementMasters.
        /// </summary>
        protected override string DefaultRange => AchievementMastersParser.DefaultRange;

        protected override List<AchievementMaster> ParseRows(string[] header, List<string[]> rows)
        {
            return AchievementMastersParser.Parse(header, rows);
        }
    }

    /// <summary>
    /// 実績マスタシートをパースする静的ヘルパ。
    /// </summary>
    public static class AchievementMastersParser
    {
        public const string DefaultRange = "AchievementMasters!A:Z";

        /// <summary>
        /// Rows map one to one onto entries, in the same order. An empty rows list gives an empty
        /// list, and duplicate ids or names are kept as they are.
        /// </summary>
        public static List<AchievementMaster> Parse(string[] header, List<string[]> rows)
        {
            List<AchievementMaster> list = new List<AchievementMaster>();
            foreach (var cols in rows)
            {
                AchievementMaster data = new AchievementMaster();
                // Each default is the fresh instance's own value: 0 for id and order, false for
                // the three hide flags.
                data.id = ParseInt(GetValue(cols, header, "ID", "Id", "id"), data.id);
                // A blank or unknown name cell falls back to Achievement_Start_Level1.
                data.achieveName = ParseEnum(GetValue(cols, header, "AchieveName", "achieveName"), AchievementMaster.AchieveName.Achievement_Start_Level1);
                data.activeIcon = TryLoadSprite(GetValue(cols, header, "ActiveIconPath", "ActiveIcon", "activeIcon"));
                data.inactiveIcon = TryLoadSprite(GetValue(cols, header, "InactiveIconPath", "InactiveIcon", "inactiveIcon"));
                // Text fields keep the raw cell. An absent column yields an empty string, not
                // null.
                data.displayName = GetValue(cols, header, "DisplayName", "Name", "displayName");
                data.explain = GetValue(cols, header, "Explain", "Description", "explain");
                data.order = ParseInt(GetValue(cols, header, "Order", "order"), data.order);
                data.nameHide = ParseBool(GetValue(cols, header, "NameHide", "nameHide"), data.nameHide);
                data.iconHide = ParseBool(GetValue(cols, header, "IconHide", "iconHide"), data.iconHide);
                data.explainHide = ParseBool(GetValue(cols, header, "ExplainHide", "explainHide"), data.explainHide);

                list.Add(data);
            }

            return list;
        }

        /// <summary>
        /// Tries each key in turn and returns the first cell found. A header match that lies past
        /// the end of the row moves on to the next key. Matching is exact and case-sensitive, which
        /// is why several spellings are listed. Example: header [ID, Name] with keys DisplayName,
        /// Name, displayName finds Name at index 1 and returns cols[1].
        /// </summary>
        private static string GetValue(string[] cols, string[] header, params string[] keys)
        {
            foreach (string key in keys)
            {
                int idx = Array.IndexOf(header, key);
                if (idx >= 0 && idx < cols.Length)
                    return cols[idx];
            }

            return string.Empty;
        }

        private static int ParseInt(string value, int defaultValue)
        {
            return int.TryParse(value, out var result) ? result : defaultValue;
        }

        /// <summary>
        /// Traced forms: "TRUE" or "false" parse as booleans regardless of case. "1" or "-3" give
        /// true and "0" gives false. After trimming and lower-casing, y, yes and on give true, and
        /// n, no and off give false. Anything else, such as "maybe", keeps the default.
        /// </summary>
        private static bool ParseBool(string value, bool defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;

            if (bool.TryParse(value, out var result))
                return result;

            // スプレッドシートでは TRUE/FALSE 以外に 1/0 や Yes/No を使う場合があるため吸収する。
            if (int.TryParse(value, out var intResult))
                return intResult != 0;

            string normalized = value.Trim().ToLowerInvariant();
            if (normalized == "y" || normalized == "yes" || normalized == "on")
                return true;

            if (normalized == "n" || normalized == "no" || normalized == "off")
                return false;

            return defaultValue;
        }

        /// <summary>
        /// Example: "clear_level2" matches Achievement_Clear_Level2 regardless of case. "2" yields
        /// Achievement_Clear_Level1, whose value is 2. "0" gives the default because 0 is not
        /// defined.
        /// </summary>
        private static AchievementMaster.AchieveName ParseEnum(string value, AchievementMaster.AchieveName defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;

            // Case-insensitive; a numeric string also parses here, so an undefined number such as
            // "99" falls through to the default below.
            if (Enum.TryParse(value, true, out AchievementMaster.AchieveName result) && Enum.IsDefined(typeof(AchievementMaster.AchieveName), result))
                return result;

            // 表計算側の単純な番号入力を壊さないための互換処理。
            if (int.TryParse(value, out int intResult) && Enum.IsDefined(typeof(AchievementMaster.AchieveName), intResult))
                return (AchievementMaster.AchieveName)intResult;

            return defaultValue;
        }

        /// <summary>
        /// スプレッドシート上の画像パスから <see cref="Sprite"/> を同期ロードします。
        /// </summary>
        private static Sprite TryLoadSprite(string spritePathCell)
        {
            if (string.IsNullOrWhiteSpace(spritePathCell))
            {
                return null;
            }

            // Backslashes become slashes so the Assets/Resources/ prefix check also matches
            // Windows-style paths. Only the first '#' splits the cell, so
            // "Assets/Resources/Icons/a.png#a_0" gives path "Assets/Resources/Icons/a.png" and
            // name "a_0".
            string[] split = spritePathCell.Replace('\\', '/').Split(new[] { '#' }, 2);
            string path = split[0];
            string spriteName = split.Length > 1 ? split[1] : null;

            if (!string.IsNullOrWhiteSpace(spriteName))
            {
                // If no sprite with that name is found, loading falls through and treats the whole
                // path as a single sprite.
                Sprite namedSprite = TryLoadSpriteByName(path, spriteName.Trim());
                if (namedSprite != null)
                {
                    return namedSprite;
                }
            }

            // Resources.Load takes a path relative to a Resources folder, without its extension,
            // so the example path becomes "Icons/a". If that load returns null, or the prefix is
            // absent, the path with its extension stripped is tried as a Resources path.
            if (path.StartsWith("Assets/Resources/", StringComparison.OrdinalIgnoreCase))
            {
                var relative = StripExtension(path.Substring("Assets/Resources/".Length));
                var sprite = Resources.Load<Sprite>(relative);
                if (sprite != null) return sprite;
            }

            return Resources.Load<Sprite>(StripExtension(path));
        }

        /// <summary>
        /// パス配下の複数 Sprite から名前一致する Sprite を探します。
        /// </summary>
        private static Sprite TryLoadSpriteByName(string pathOrResourcePath, string spriteName)
        {
            if (string.IsNullOrWhiteSpace(pathOrResourcePath) || string.IsNullOrWhiteSpace(spriteName))
            {
                return null;
            }

            string normalizedPath = pathOrResourcePath.Replace('\\', '/');

            // 1) フルパスが Assets/Resources/ 配下なら、その値のみ Resources.LoadAll で検索。
            if (normalizedPath.StartsWith("Assets/Resources/", StringComparison.OrdinalIgnoreCase))
            {
                string relative = StripExtension(normalizedPath.Substring("Assets/Resources/".Length));
                // LoadAll returns every sprite in the asset, such as the slices of a multi-sprite
                // texture. The name match is exact and case-sensitive.
                Sprite[] sprites = Resources.LoadAll<Sprite>(relative);
                for (int i = 0; i < sprites.Length; i++)
                {
                    if (sprites[i] != null && string.Equals(sprites[i].name, spriteName, StringComparison.Ordinal))
                    {
                        return sprites[i];
                    }
                }
            }

            // 2) 拡張なしパスを Unity Resources パスとして LoadAll し、SpriteName で抜き出す。
            Sprite[] fallbackSprites = Resources.LoadAll<Sprite>(StripExtension(normalizedPath));
            for (int i = 0; i < fallbackSprites.Length; i++)
            {
                if (fallbackSprites[i] != null && string.Equals(fallbackSprites[i].name, spriteName, StringComparison.Ordinal))
                {
                    return fallbackSprites[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Path.GetExtension returns only the last extension, so "a.b.png" becomes "a.b". A path
        /// with no extension comes back unchanged.
        /// </summary>
        private static string StripExtension(string value)
        {
            string ext = Path.GetExtension(value);
            return string.IsNullOrEmpty(ext) ? value : value.Substring(0, value.Length - ext.Length);
        }
    }
}
