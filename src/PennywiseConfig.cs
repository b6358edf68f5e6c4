/*
 * Declares the mod's tunable settings as BepInEx config entries and registers them, with defaults,
 * descriptions and allowed ranges, against a ConfigFile supplied by the caller. Other code reads
 * the static entries' Value properties, or the clamped Difficulty helper, so Bind must run before
 * any of them is touched. Entries are grouped by numbered section names such as "1. Spawn". After
 * binding, a stored preset number is compared with the built-in one. When the stored number is
 * older, every bound value is set back to its default and the file is saved.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FenraLin
{
    internal static class PennywiseConfig
    {
        /// <summary>
        /// Each field stays null until Bind assigns it, so reading any entry's Value, or
        /// Difficulty, before Bind throws a NullReferenceException.
        /// </summary>
        internal static ConfigEntry<float> SpawnChance;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<bool> EnableBalloon;
        internal static ConfigEntry<float> BalloonSpawnChance;
        internal static ConfigEntry<float> StalkingDuration;
        internal static ConfigEntry<float> AttackSpeed;
        internal static ConfigEntry<float> BluffChance;
        internal static ConfigEntry<float> ChaseDuration;
        internal static ConfigEntry<float> LoseTrackSeconds;
        internal static ConfigEntry<float> BalloonRelocateInterval;
        internal static ConfigEntry<float> DecoyBalloonInterval;
        internal static ConfigEntry<float> DecoyTrapChance;
        internal static ConfigEntry<float> DarkAppearanceChance;
        internal static ConfigEntry<float> DeadlightsScreenTintChance;
        internal static ConfigEntry<float> DeadlightsOrbsChance;
        internal static ConfigEntry<bool> LethalAttacks;
        internal static ConfigEntry<float> JumpscareChance;
        internal static ConfigEntry<float> DanceChance;
        internal static ConfigEntry<float> DanceDuration;
        internal static ConfigEntry<float> DeadlightsDanceChance;
        internal static ConfigEntry<float> DanceSpeed;
        internal static ConfigEntry<float> DifficultyMultiplier;
        internal static ConfigEntry<bool> AllowInShop;
        internal static ConfigEntry<float> DeadlightsChance;
        internal static ConfigEntry<float> DeadlightsDuration;
        internal static ConfigEntry<float> TransformationChance;
        internal static ConfigEntry<float> CorridorAppearanceChance;
        internal static ConfigEntry<bool> EnableSeenDespawn;
        internal static ConfigEntry<bool> EnableVoiceProvocations;
        internal static ConfigEntry<float> ReattackDelayMinutes;
        /// <summary>
        /// This is the only integer entry, so its 0..10 range is built as an
        /// AcceptableValueRange&lt;int&gt; instead of using the float Unit helper.
        /// </summary>
        internal static ConfigEntry<int> VoicesPerQuietPeriod;
        internal static ConfigEntry<float> MimicChance;

        /// <summary>
        /// This is the built-in preset number that Bind compares with the stored PresetVersion
        /// entry. Raising it forces a single reset of every bound value the next time an older file
        /// is loaded.
        /// </summary>
        private const int PresetVersion = 2;

        /// <summary>
        /// Clamps the multiplier to 0.25..4, so a value of 10 typed into the file gives 4 and 0.1
        /// gives 0.25. Because the bound range is the same, a value inside it such as 1.5 passes
        /// through unchanged.
        /// </summary>
        internal static float Difficulty
        {
            get { return Mathf.Clamp(DifficultyMultiplier.Value, 0.25f, 4f); }
        }

        /// <summary>
        /// Builds a new 0..1 float range on every access, so each entry bound with it gets its own
        /// validator object. It is used for every probability-style setting and for Volume.
        /// </summary>
        private static AcceptableValueBase Unit
        {
            get { return new AcceptableValueRange<float>(0f, 1f); }
        }

        /// <summary>
        /// Every field is assigned here. The section string passed to each Bind call decides where
        /// an entry is grouped, not the position of the call in this method.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // SpawnChance is a 0..1 probability. BepInEx clamps a value outside the acceptable
            // range when it is assigned, so 1.7 in the file becomes 1.
            SpawnChance = c.Bind("1. Spawn", "SpawnChance", 0.30f,
                new ConfigDescription("Шанс появления Пеннивайза на уровне [0..1]. 0 = мод выключен.", Unit));
            // Boolean entries use the plain-string description overload, so they carry no
            // acceptable-value constraint.
            AllowInShop = c.Bind("1. Spawn", "AllowInShop", false,
                "Разрешить Пеннивайзу появляться в магазине. По умолчанию выключено: магазин безопасная зона.");
            DifficultyMultiplier = c.Bind("1. Spawn", "DifficultyMultiplier", 1f,
                new ConfigDescription("Общая сложность: ускоряет атаку, сокращает задержку появления и число 'ложных' появлений до атаки. 1 = как в оригинале.", new AcceptableValueRange<float>(0.25f, 4f)));

            EnableBalloon = c.Bind("2. Balloon", "EnableBalloon", true,
                "Включить красный шарик (стадия, на которой его можно лопнуть).");
            BalloonSpawnChance = c.Bind("2. Balloon", "BalloonSpawnChance", 1f,
                new ConfigDescription("Шанс, что цепочка начнётся с шарика. Если не выпало — Пеннивайз сразу начинает преследование без шанса лопнуть шарик.", Unit));
            BalloonRelocateInterval = c.Bind("2. Balloon", "BalloonRelocateInterval", 30f,
                new ConfigDescription("Шарик периодически замирает и исчезает/появляется в другом месте. Это средний интервал смены поведения (сек). 0 = шарик просто всё время летит за игроком.", new AcceptableValueRange<float>(0f, 120f)));
            DecoyBalloonInterval = c.Bind("2. Balloon", "DecoyBalloonInterval", 120f,
                new ConfigDescription("Средний интервал (сек), с которым вне встречи с Пеннивайзом появляются одиночные шарики-приманки. Они стоят на месте 25-50 секунд и исчезают. 0 = выключено.", new AcceptableValueRange<float>(0f, 600f)));
            DecoyTrapChance = c.Bind("2. Balloon", "DecoyTrapChance", 0.25f,
                new ConfigDescription("Шанс, что шарик-приманка окажется ловушкой: если его лопнуть, рядом мгновенно появится Пеннивайз и атакует (смертельно, если включено LethalAttacks).", Unit));

            StalkingDuration = c.Bind("3. Behaviour", "StalkingDuration", 2f,
                new ConfigDescription("Сколько секунд Пеннивайз стоит и наблюдает при каждом появлении вдали.", new AcceptableValueRange<float>(0.5f, 15f)));
            AttackSpeed = c.Bind("3. Behaviour", "AttackSpeed", 9f,
                new ConfigDescription("Скорость рывка во время атаки (оригинал: 9).", new AcceptableValueRange<float>(2f, 30f)));
            BluffChance = c.Bind("3. Behaviour", "BluffChance", 0.75f,
                new ConfigDescription("Шанс обманной атаки: подбегает, останавливается в нескольких метрах и исчезает (оригинал: 0.5).", Unit));
            ChaseDuration = c.Bind("3. Behaviour", "ChaseDuration", 10f,
                new ConfigDescription("Сколько секунд длится погоня во время атаки (плюс 1 секунда). Если игрок жив к концу, Пеннивайз исчезает.", new AcceptableValueRange<float>(4f, 60f)));
            // LoseTrackSeconds allows 0, which the description treats as never losing track. Code
            // reading this entry has to handle 0 as a special case rather than as an instant
            // timeout.
            LoseTrackSeconds = c.Bind("3. Behaviour", "LoseTrackSeconds", 4f,
                new ConfigDescription("Если игрок дальше 6 м и скрыт от Пеннивайза (стена, закрытая дверь) дольше этого времени, он теряет след, идёт к последнему месту, где видел игрока, и сдаётся. 0 = никогда не теряет.", new AcceptableValueRange<float>(0f, 20f)));
            LethalAttacks = c.Bind("3. Behaviour", "LethalAttacks", true,
                "Если выключить, Пеннивайз никогда не убивает (только пугает): урон-коллайдер модели отключён. Решение хоста.");
            DanceChance = c.Bind("3. Behaviour", "DanceChance", 0.5f,
                new ConfigDescription("Шанс, что одно из дальних появлений станет танцем Пеннивайза (дёрганый танец под жуткую музыку). 0 = выключено.", Unit));
            DanceDuration = c.Bind("3. Behaviour", "DanceDuration", 9f,
                new ConfigDescription("Сколько секунд длится отдельный танец-появление (сек). Он не прерывается, даже если смотреть на него.", new AcceptableValueRange<float>(4f, 30f)));
            JumpscareChance = c.Bind("3. Behaviour", "JumpscareChance", 0.1f,
                new ConfigDescription("Шанс, что появление на стадии преследования будет внезапным: за спиной игрока, 4-8 м.", Unit));
            CorridorAppearanceChance = c.Bind("3. Behaviour", "CorridorAppearanceChance", 0.25f,
                new ConfigDescription("Шанс, что Пеннивайз появится в зоне прямой видимости вдали (конец коридора, 15-35 м).", Unit));
            DarkAppearanceChance = c.Bind("3. Behaviour", "DarkAppearanceChance", 0.2f,
                new ConfigDescription("Шанс, что Пеннивайз появится в тёмной зоне (рядом нет включённых источников света), 8-30 м от цели.", Unit));
            EnableSeenDespawn = c.Bind("3. Behaviour", "EnableSeenDespawn", true,
                "Пеннивайз исчезает, если игрок смотрел прямо на него около секунды.");

            Volume = c.Bind("4. Audio", "Volume", 1f,
                new ConfigDescription("Громкость звуков Пеннивайза [0..1].", Unit));
            EnableVoiceProvocations = c.Bind("4. Audio", "EnableVoiceProvocations", true,
                "Голосовые провокации между встречами (шёпот, смех, детские голоса) рядом с целью. Файлы: whisper*.ogg, child*.ogg, laugh*.ogg, ambient*.ogg рядом с DLL; если их нет, смех берётся из penny*.ogg с изменённой тональностью.");
            // This entry is bound among the audio entries in code, but its section string puts it
            // under "3. Behaviour".
            ReattackDelayMinutes = c.Bind("3. Behaviour", "ReattackDelayMinutes", 10f,
                new ConfigDescription("Через сколько минут после окончания встречи (например, после обманной атаки) Пеннивайз попробует снова. Охота прекращается, если кого-то убили или игрок лопнул шарик.", new AcceptableValueRange<float>(1f, 60f)));
            // The int range lets 0 through, which the description treats as no voice sounds at
            // all.
            VoicesPerQuietPeriod = c.Bind("4. Audio", "VoicesPerQuietPeriod", 4,
                new ConfigDescription("Сколько звуков (шёпот, смех, детские голоса) прозвучит между встречами. Они чаще ближе к следующей атаке. 0 = без звуков.", new AcceptableValueRange<int>(0, 10)));

            DeadlightsChance = c.Bind("5. Special", "DeadlightsChance", 0.2f,
                new ConfigDescription("Шанс, что вместо обычной атаки произойдёт Deadlights: три объёмных огонька в области пасти, приглушение звука, цель теряет управление. 0 = выключено.", Unit));
            DeadlightsScreenTintChance = c.Bind("5. Special", "DeadlightsScreenTintChance", 0.5f,
                new ConfigDescription("Шанс, что во время Deadlights у цели появится оранжевое свечение экрана.", Unit));
            DeadlightsOrbsChance = c.Bind("5. Special", "DeadlightsOrbsChance", 0.5f,
                new ConfigDescription("Шанс, что во время Deadlights во рту Пеннивайза загорятся огоньки.", Unit));
            DanceSpeed = c.Bind("5. Special", "DanceSpeed", 1.3f,
                new ConfigDescription("Скорость танца (1 = как в клипе, больше = быстрее).", new AcceptableValueRange<float>(0.5f, 3f)));
            DeadlightsDanceChance = c.Bind("5. Special", "DeadlightsDanceChance", 0.5f,
                new ConfigDescription("Шанс, что во время Deadlights Пеннивайз танцует (как в финале фильма).", Unit));
            DeadlightsDuration = c.Bind("5. Special", "DeadlightsDuration", 4f,
                new ConfigDescription("Длительность Deadlights (сек). Если рядом (до 12 м) есть другой живой игрок, цель выживает.", new AcceptableValueRange<float>(1.5f, 10f)));
            TransformationChance = c.Bind("5. Special", "TransformationChance", 0.35f,
                new ConfigDescription("Шанс монструозной трансформации во время атаки (увеличение, пасть, неестественные движения). 0 = выключено.", Unit));

            MimicChance = c.Bind("6. Reserved", "MimicChance", 0.10f,
                new ConfigDescription("Имитация игрока. Механика пока НЕ реализована.", Unit));

            // Версия набора. Если сохранённая версия старше текущей,
            // все значения в конфиге сбрасываются к значениям по умолчанию.
            ConfigEntry<int> preset = c.Bind("0. Info", "PresetVersion", 0,
                "Служебное: версия набора настроек по умолчанию. Не менять.");
            // A fresh file starts at the default 0, so it also takes this branch. Resetting then
            // changes nothing, but version 2 gets written. A file stored at 1 has all user edits
            // overwritten, and a file at 2 or higher skips the block.
            if (preset.Value < PresetVersion)
            {
                // Walks a copied array of every definition bound to this ConfigFile up to this
                // point. Entries bound after Bind returns are not reset.
                foreach (ConfigDefinition key in c.Keys.ToArray())
                {
                    ConfigEntryBase entry = c[key];
                    // The version entry is skipped by key name alone, in any section, so it is not
                    // reset to its default 0 just before being raised below.
                    if (key.Key == "PresetVersion") continue;
                    // Assigns each entry's declared default back as a boxed object, which works
                    // the same way for float, int and bool entries.
                    entry.BoxedValue = entry.DefaultValue;
                }
                // Raising the stored number after the reset makes the reset happen once per preset
                // bump rather than on every launch.
                preset.Value = PresetVersion;
                // Writes the reset values and the new version number to disk together.
                c.Save();
            }
        }

    }

}
