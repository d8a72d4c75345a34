/*
 * Gives each snap-in icon an integer id in declaration order and records its name in a list whose
 * index equals that id, so a name can be found from an id. GetIconId assigns the ids and stops the
 * count at MAX_ICONS.
 */
using System;
using System.Collections.Generic;

namespace GalteMex.ActiveDirectory.MMCv2
{
    class SnapInIcons
    {
        /// <summary>
        /// Upper bound on registered icons; 25 are registered below.
        /// </summary>
        private const int MAX_ICONS = 64;

        /// <summary>
        /// Returns the live list itself, so callers see the same list the ids were assigned from.
        /// </summary>
        public static List<string> IconsSortedById { get { return iconNamesById; } }

        /// <summary>
        /// These two fields must stay above the icon fields: static initializers run in text order,
        /// and GetIconId would otherwise see a null list.
        /// </summary>
        private static int curIconId = 0;
        private static List<string> iconNamesById = new List<string>(MAX_ICONS);

        /// <summary>
        /// Ids follow declaration order: error is 0, warning 1, and so on down to search_orange at
        /// 24. Reordering these lines changes every id.
        /// </summary>
        public static readonly int error = GetIconId("error");
        public static readonly int warning = GetIconId("warning");
        public static readonly int clock = GetIconId("clock");
        public static readonly int ok = GetIconId("ok");
        public static readonly int token_disabled = GetIconId("token_disabled");
        public static readonly int tokens_folder = GetIconId("tokens_folder");
        public static readonly int tokens_folder_phone = GetIconId("tokens_folder_phone");
        public static readonly int token_lcd = GetIconId("token_lcd");
        public static readonly int token_lcd_off = GetIconId("token_lcd_off");
        public static readonly int token_phone = GetIconId("token_phone");
        public static readonly int token_phone_off = GetIconId("token_phone_off");
        public static readonly int token_round = GetIconId("token_round");
        public static readonly int token_round_off = GetIconId("token_round_off");
        public static readonly int token_yubikey = GetIconId("token_yubikey");
        public static readonly int token_yubikey_off = GetIconId("token_yubikey_off");
        public static readonly int token_lcd_pin = GetIconId("token_lcd_pin");
        public static readonly int token_lcd_off_pin = GetIconId("token_lcd_off_pin");
        public static readonly int token_phone_pin = GetIconId("token_phone_pin");
        public static readonly int token_phone_off_pin = GetIconId("token_phone_off_pin");
        public static readonly int token_round_pin = GetIconId("token_round_pin");
        public static readonly int token_round_off_pin = GetIconId("token_round_off_pin");
        public static readonly int token_yubikey_pin = GetIconId("token_yubikey_pin");
        public static readonly int token_yubikey_off_pin = GetIconId("token_yubikey_off_pin");
        public static readonly int search_blue = GetIconId("search_blue");
        public static readonly int search_orange = GetIconId("search_orange");

        static int GetIconId(string name)
        {
            // The check runs before the add, so the 65th call throws and the list never holds more
            // than 64 names.
            if (curIconId == MAX_ICONS)
                throw new Exception("Please increase MAX_ICONS");

            iconNamesById.Add(name);
            return curIconId++;
        }

    }
}
