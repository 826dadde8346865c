/*
 * Maps each of the 521 YAMNet source classes, identified by index and English label, to a fixed
 * Chinese display label. It also checks whether a string is one of those display labels and turns
 * free-form legacy labels into a display label. One hard-coded table built by CreateLabels feeds
 * every lookup: a dictionary keyed by index plus label, a dictionary keyed by the exact English
 * label, and a set of every Chinese label plus the fallback. All state is static, immutable and
 * built once when the type initializes. The table's size and order are checked at that point, so a
 * broken table fails on first use rather than producing wrong lookups later.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace ValdeNo.Application.Classification;

/// <summary>
/// Canonical, immutable Chinese display wording for the 521 YAMNet source classes.
/// </summary>
public static class YamNetChineseDisplayLabelCatalog
{
    /// <summary>
    /// Expected number of catalog entries, checked against the built table in CreateLabels. Valid
    /// source class indices therefore run from 0 to 520. Being a const, its value is compiled into
    /// callers, so reading it does not run the static initializer.
    /// </summary>
    public const int ClassCount = 521;
    /// <summary>
    /// Fixed name for this catalog as a public constant string. No code in this class reads it.
    /// </summary>
    public const string CatalogIdentity = "yamnet-chinese-display-catalog-v1";
    /// <summary>
    /// Returned whenever a lookup or legacy conversion cannot produce a catalog label. It is also
    /// added to ChineseDisplayLabels, so IsChineseDisplayLabel accepts it as a valid display label.
    /// </summary>
    public const string FallbackChineseLabel = "未识别的声音类别";

    /// <summary>
    /// Static initializers run in textual order, so this field must stay above the three
    /// collections derived from it. If it moved below them, they would read a default
    /// (uninitialized) ImmutableArray and type initialization would fail.
    /// </summary>
    private static readonly ImmutableArray<YamNetChineseDisplayLabel> Labels = CreateLabels();
    /// <summary>
    /// Primary lookup, keyed by the pair of index and English label, so both must match. A repeated
    /// key would make ToImmutableDictionary throw during type initialization, and every member of
    /// the class would then fail with a TypeInitializationException.
    /// </summary>
    private static readonly ImmutableDictionary<SourceLabelKey, YamNetChineseDisplayLabel> LabelsBySource =
        Labels.ToImmutableDictionary(
            entry => new SourceLabelKey(entry.SourceClassIndex, entry.SourceLabel),
            entry => entry);
    /// <summary>
    /// Secondary lookup used only by GetLegacyChineseLabelOrFallback. It is keyed by the English
    /// label alone with ordinal, case-sensitive comparison, which relies on every source label in
    /// the table being distinct.
    /// </summary>
    private static readonly ImmutableDictionary<string, YamNetChineseDisplayLabel> LabelsByExactSourceLabel =
        Labels.ToImmutableDictionary(
            entry => entry.SourceLabel,
            entry => entry,
            StringComparer.Ordinal);
    /// <summary>
    /// Every Chinese label in the table plus the fallback, compared ordinally. Any identical
    /// Chinese labels collapse into one set member, so the set can hold fewer than 522 strings.
    /// </summary>
    private static readonly ImmutableHashSet<string> ChineseDisplayLabels =
        Labels.Select(entry => entry.ChineseLabel).Append(FallbackChineseLabel)
              .ToImmutableHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Exposes the validated table itself. Because CreateLabels checks that positions equal source
    /// indices, Entries[i].SourceClassIndex == i holds for every i from 0 to 520.
    /// </summary>
    public static ImmutableArray<YamNetChineseDisplayLabel> Entries => Labels;

    /// <summary>
    /// Succeeds only when both the index and the English label match one catalog entry exactly
    /// (ordinal, case-sensitive, untrimmed). For example, (0, "Speech") yields the entry-0 label.
    /// Both (1, "Speech") and (0, "speech") fail, as does an out-of-range index such as 521.
    /// </summary>
    public static bool TryGetChineseLabel(int sourceClassIndex, string sourceLabel, out string chineseLabel)
    {
        // A null label is checked first so that it simply returns false; it is never placed in a
        // key or looked up.
        if (sourceLabel is not null
            && LabelsBySource.TryGetValue(new SourceLabelKey(sourceClassIndex, sourceLabel), out var entry))
        {
            chineseLabel = entry.ChineseLabel;
            return true;
        }

        // On failure the out value is null despite the non-nullable declaration. Callers must only
        // read it when the method returned true, or use GetChineseLabelOrFallback instead.
        chineseLabel = null!;
        return false;
    }

    /// <summary>
    /// Convenience overload that pulls the index and label from a classifier score and applies the
    /// same exact-pair rule as the overload above.
    /// </summary>
    public static bool TryGetChineseLabel(RawClassifierScore rawScore, out string chineseLabel)
    {
        // A null score throws ArgumentNullException, while a score whose SourceLabel is null just
        // returns false through the other overload.
        ArgumentNullException.ThrowIfNull(rawScore);
        return TryGetChineseLabel(rawScore.SourceClassIndex, rawScore.SourceLabel, out chineseLabel);
    }

    /// <summary>
    /// Never returns null. Any input with no exact index-and-label match, including a null label or
    /// an out-of-range index, yields FallbackChineseLabel instead of throwing.
    /// </summary>
    public static string GetChineseLabelOrFallback(int sourceClassIndex, string sourceLabel) =>
        TryGetChineseLabel(sourceClassIndex, sourceLabel, out var chineseLabel)
            ? chineseLabel
            : FallbackChineseLabel;

    /// <summary>
    /// Same fallback behaviour as the overload above, but a null score throws ArgumentNullException
    /// instead of falling back.
    /// </summary>
    public static string GetChineseLabelOrFallback(RawClassifierScore rawScore)
    {
        ArgumentNullException.ThrowIfNull(rawScore);
        return GetChineseLabelOrFallback(rawScore.SourceClassIndex, rawScore.SourceLabel);
    }

    /// <summary>
    /// Membership test against the catalog's Chinese labels and the fallback, using exact ordinal
    /// comparison. Null returns false, and a catalog label with a surrounding space such as " " +
    /// label also returns false because nothing is trimmed here.
    /// </summary>
    public static bool IsChineseDisplayLabel(string displayLabel) =>
        displayLabel is not null && ChineseDisplayLabels.Contains(displayLabel);

    /// <summary>
    /// Converts a stored or older label into something displayable, trying three things in order.
    /// An exact English source label maps to its Chinese label. Otherwise a trimmed string that
    /// already looks Chinese is kept as it is. Anything else becomes the fallback. The kept string
    /// does not have to appear in the catalog, so IsChineseDisplayLabel can return false for a
    /// value this method returns.
    /// </summary>
    public static string GetLegacyChineseLabelOrFallback(string legacyLabel)
    {
        // Null, empty and whitespace-only input go straight to the fallback, which also guarantees
        // that Trim below never sees null.
        if (string.IsNullOrWhiteSpace(legacyLabel))
        {
            return FallbackChineseLabel;
        }

        // This lookup uses the untrimmed input, so "Speech" maps to entry 0's label. " Speech"
        // does not match, and after trimming it contains no Chinese characters, so it ends in the
        // fallback.
        if (LabelsByExactSourceLabel.TryGetValue(legacyLabel, out var sourceEntry))
        {
            return sourceEntry.ChineseLabel;
        }

        // Trimming happens only after the exact English match fails. Only the trimmed form is
        // tested and returned, so "  " + label + " " comes back without the surrounding spaces.
        var candidate = legacyLabel.Trim();
        // A candidate is rejected if it contains a CR or LF anywhere, has no CJK ideograph, or has
        // any ASCII letter. For example, a Chinese label followed by " dog" is rejected because of
        // the Latin letters, and "123" is rejected because it has no ideograph. Digits,
        // punctuation and inner spaces alongside Chinese text are accepted.
        if (candidate.IndexOfAny(['\r', '\n']) >= 0
            || !ContainsChinese(candidate)
            || ContainsAsciiLetter(candidate))
        {
            return FallbackChineseLabel;
        }

        // Returns the caller's trimmed text as given, not a catalog entry.
        return candidate;
    }

    /// <summary>
    /// Builds the one table every lookup depends on. It then verifies that the table has exactly
    /// ClassCount entries and that each entry sits at the position equal to its source index. Since
    /// every index from 0 to 520 must then appear exactly once, a duplicated, skipped or reordered
    /// entry is also caught.
    /// </summary>
    private static ImmutableArray<YamNetChineseDisplayLabel> CreateLabels()
    {
        // AsImmutableArray wraps the array produced by the collection expression without copying
        // it. No other reference to that array exists, so the result cannot be changed afterwards.
        // Each row is source class index, exact English source label, then Chinese display label,
        // and the English text must match the classifier's label exactly or the pair lookup will
        // miss.
        var labels = ImmutableCollectionsMarshal.AsImmutableArray<YamNetChineseDisplayLabel>([
            new(0, "Speech", "人声"),
            new(1, "Child speech, kid speaking", "儿童说话"),
            new(2, "Conversation", "对话"),
            new(3, "Narration, monologue", "旁白、独白"),
            new(4, "Babbling", "咿呀学语"),
            new(5, "Speech synthesizer", "语音合成器"),
            new(6, "Shout", "呼喊"),
            new(7, "Bellow", "吼叫"),
            new(8, "Whoop", "欢呼声"),
            new(9, "Yell", "大喊"),
            new(10, "Children shouting", "儿童呼喊"),
            new(11, "Screaming", "尖叫"),
            new(12, "Whispering", "低语"),
            new(13, "Laughter", "笑声"),
            new(14, "Baby laughter", "婴儿笑声"),
            new(15, "Giggle", "咯咯笑"),
            new(16, "Snicker", "窃笑"),
            new(17, "Belly laugh", "捧腹大笑"),
            new(18, "Chuckle, chortle", "轻笑、咯咯笑"),
            new(19, "Crying, sobbing", "哭泣、抽泣"),
            new(20, "Baby cry, infant cry", "婴儿哭声"),
            new(21, "Whimper", "呜咽"),
            new(22, "Wail, moan", "哀号、呻吟"),
            new(23, "Sigh", "叹气"),
            new(24, "Singing", "歌唱"),
            new(25, "Choir", "合唱"),
            new(26, "Yodeling", "约德尔唱法"),
            new(27, "Chant", "吟唱"),
            new(28, "Mantra", "咒语吟诵"),
            new(29, "Child singing", "儿童歌唱"),
            new(30, "Synthetic singing", "合成歌声"),
            new(31, "Rapping", "说唱"),
            new(32, "Humming", "哼唱"),
            new(33, "Groan", "呻吟声"),
            new(34, "Grunt", "哼声"),
            new(35, "Whistling", "吹口哨"),
            new(36, "Breathing", "呼吸声"),
            new(37, "Wheeze", "喘鸣"),
            new(38, "Snoring", "鼾声"),
            new(39, "Gasp", "倒吸气"),
            new(40, "Pant", "喘气"),
            new(41, "Snort", "喷鼻声"),
            new(42, "Cough", "咳嗽"),
            new(43, "Throat clearing", "清嗓"),
            new(44, "Sneeze", "喷嚏"),
            new(45, "Sniff", "吸鼻子"),
            new(46, "Run", "跑步"),
            new(47, "Shuffle", "拖步"),
            new(48, "Walk, footsteps", "行走、脚步声"),
            new(49, "Chewing, mastication", "咀嚼"),
            new(50, "Biting", "咬东西"),
            new(51, "Gargling", "漱口"),
            new(52, "Stomach rumble", "肚子咕噜声"),
            new(53, "Burping, eructation", "打嗝"),
            new(54, "Hiccup", "打嗝声"),
            new(55, "Fart", "放屁声"),
            new(56, "Hands", "手部动作"),
            new(57, "Finger snapping", "打响指"),
            new(58, "Clapping", "拍手"),
            new(59, "Heart sounds, heartbeat", "心音、心跳"),
            new(60, "Heart murmur", "心杂音"),
            new(61, "Cheering", "欢呼"),
            new(62, "Applause", "掌声"),
            new(63, "Chatter", "交谈杂声"),
            new(64, "Crowd", "人群声"),
            new(65, "Hubbub, speech noise, speech babble", "人声嘈杂、语音杂音"),
            new(66, "Children playing", "儿童玩耍"),
            new(67, "Animal", "动物"),
            new(68, "Domestic animals, pets", "家养动物、宠物"),
            new(69, "Dog", "狗"),
            new(70, "Bark", "狗吠"),
            new(71, "Yip", "短促犬吠"),
            new(72, "Howl", "嚎叫"),
            new(73, "Bow-wow", "汪汪叫"),
            new(74, "Growling", "低吼"),
            new(75, "Whimper (dog)", "狗呜咽"),
            new(76, "Cat", "猫"),
            new(77, "Purr", "猫呼噜声"),
            new(78, "Meow", "猫叫"),
            new(79, "Hiss", "嘶嘶声"),
            new(80, "Caterwaul", "猫嚎"),
            new(81, "Livestock, farm animals, working animals", "牲畜、农场动物、役用动物"),
            new(82, "Horse", "马"),
            new(83, "Clip-clop", "马蹄声"),
            new(84, "Neigh, whinny", "马嘶"),
            new(85, "Cattle, bovinae", "牛科动物"),
            new(86, "Moo", "牛叫"),
            new(87, "Cowbell", "牛铃"),
            new(88, "Pig", "猪"),
            new(89, "Oink", "猪叫"),
            new(90, "Goat", "山羊"),
            new(91, "Bleat", "羊叫"),
            new(92, "Sheep", "绵羊"),
            new(93, "Fowl", "家禽"),
            new(94, "Chicken, rooster", "鸡、公鸡"),
            new(95, "Cluck", "母鸡咯咯叫"),
            new(96, "Crowing, cock-a-doodle-doo", "鸡鸣"),
            new(97, "Turkey", "火鸡"),
            new(98, "Gobble", "火鸡叫"),
            new(99, "Duck", "鸭"),
            new(100, "Quack", "鸭叫"),
            new(101, "Goose", "鹅"),
            new(102, "Honk", "鹅叫"),
            new(103, "Wild animals", "野生动物"),
            new(104, "Roaring cats (lions, tigers)", "大型猫科动物吼叫（狮、虎）"),
            new(105, "Roar", "咆哮"),
            new(106, "Bird", "鸟"),
            new(107, "Bird vocalization, bird call, bird song", "鸟鸣、鸟叫"),
            new(108, "Chirp, tweet", "啁啾声"),
            new(109, "Squawk", "刺耳鸟叫"),
            new(110, "Pigeon, dove", "鸽子"),
            new(111, "Coo", "鸽鸣"),
            new(112, "Crow", "乌鸦"),
            new(113, "Caw", "乌鸦叫"),
            new(114, "Owl", "猫头鹰"),
            new(115, "Hoot", "猫头鹰叫"),
            new(116, "Bird flight, flapping wings", "鸟飞行、拍翅"),
            new(117, "Canidae, dogs, wolves", "犬科动物、狗、狼"),
            new(118, "Rodents, rats, mice", "啮齿动物、鼠类"),
            new(119, "Mouse", "老鼠"),
            new(120, "Patter", "轻快脚步声"),
            new(121, "Insect", "昆虫"),
            new(122, "Cricket", "蟋蟀"),
            new(123, "Mosquito", "蚊子"),
            new(124, "Fly, housefly", "苍蝇、家蝇"),
            new(125, "Buzz", "嗡嗡声"),
            new(126, "Bee, wasp, etc.", "蜜蜂、黄蜂等"),
            new(127, "Frog", "青蛙"),
            new(128, "Croak", "蛙鸣"),
            new(129, "Snake", "蛇"),
            new(130, "Rattle", "响尾蛇摇响"),
            new(131, "Whale vocalization", "鲸类发声"),
            new(132, "Music", "音乐"),
            new(133, "Musical instrument", "乐器"),
            new(134, "Plucked string instrument", "弹拨弦乐器"),
            new(135, "Guitar", "吉他"),
            new(136, "Electric guitar", "电吉他"),
            new(137, "Bass guitar", "贝斯吉他"),
            new(138, "Acoustic guitar", "原声吉他"),
            new(139, "Steel guitar, slide guitar", "夏威夷吉他、滑音吉他"),
            new(140, "Tapping (guitar technique)", "吉他点弦技巧"),
            new(141, "Strum", "扫弦"),
            new(142, "Banjo", "班卓琴"),
            new(143, "Sitar", "西塔琴"),
            new(144, "Mandolin", "曼陀林"),
            new(145, "Zither", "齐特琴"),
            new(146, "Ukulele", "尤克里里"),
            new(147, "Keyboard (musical)", "键盘乐器"),
            new(148, "Piano", "钢琴"),
            new(149, "Electric piano", "电钢琴"),
            new(150, "Organ", "风琴"),
            new(151, "Electronic organ", "电子琴"),
            new(152, "Hammond organ", "哈蒙德风琴"),
            new(153, "Synthesizer", "合成器"),
            new(154, "Sampler", "采样器"),
            new(155, "Harpsichord", "羽管键琴"),
            new(156, "Percussion", "打击乐"),
            new(157, "Drum kit", "架子鼓"),
            new(158, "Drum machine", "鼓机"),
            new(159, "Drum", "鼓"),
            new(160, "Snare drum", "军鼓"),
            new(161, "Rimshot", "击鼓边"),
            new(162, "Drum roll", "滚鼓"),
            new(163, "Bass drum", "大鼓"),
            new(164, "Timpani", "定音鼓"),
            new(165, "Tabla", "塔布拉鼓"),
            new(166, "Cymbal", "镲"),
            new(167, "Hi-hat", "踩镲"),
            new(168, "Wood block", "木鱼"),
            new(169, "Tambourine", "铃鼓"),
            new(170, "Rattle (instrument)", "沙锤类乐器"),
            new(171, "Maraca", "沙锤"),
            new(172, "Gong", "锣"),
            new(173, "Tubular bells", "管钟"),
            new(174, "Mallet percussion", "槌击打击乐器"),
            new(175, "Marimba, xylophone", "马林巴、木琴"),
            new(176, "Glockenspiel", "钟琴"),
            new(177, "Vibraphone", "颤音琴"),
            new(178, "Steelpan", "钢鼓"),
            new(179, "Orchestra", "管弦乐队"),
            new(180, "Brass instrument", "铜管乐器"),
            new(181, "French horn", "圆号"),
            new(182, "Trumpet", "小号"),
            new(183, "Trombone", "长号"),
            new(184, "Bowed string instrument", "拉弦乐器"),
            new(185, "String section", "弦乐组"),
            new(186, "Violin, fiddle", "小提琴"),
            new(187, "Pizzicato", "拨弦"),
            new(188, "Cello", "大提琴"),
            new(189, "Double bass", "低音提琴"),
            new(190, "Wind instrument, woodwind instrument", "管乐器、木管乐器"),
            new(191, "Flute", "长笛"),
            new(192, "Saxophone", "萨克斯"),
            new(193, "Clarinet", "单簧管"),
            new(194, "Harp", "竖琴"),
            new(195, "Bell", "铃"),
            new(196, "Church bell", "教堂钟"),
            new(197, "Jingle bell", "铃铛"),
            new(198, "Bicycle bell", "自行车铃"),
            new(199, "Tuning fork", "音叉"),
            new(200, "Chime", "钟声"),
            new(201, "Wind chime", "风铃"),
            new(202, "Change ringing (campanology)", "钟组变奏鸣响"),
            new(203, "Harmonica", "口琴"),
            new(204, "Accordion", "手风琴"),
            new(205, "Bagpipes", "风笛"),
            new(206, "Didgeridoo", "迪吉里杜管"),
            new(207, "Shofar", "羊角号"),
            new(208, "Theremin", "特雷门琴"),
            new(209, "Singing bowl", "颂钵"),
            new(210, "Scratching (performance technique)", "唱片搓盘技巧"),
            new(211, "Pop music", "流行音乐"),
            new(212, "Hip hop music", "嘻哈音乐"),
            new(213, "Beatboxing", "口技节拍"),
            new(214, "Rock music", "摇滚音乐"),
            new(215, "Heavy metal", "重金属音乐"),
            new(216, "Punk rock", "朋克摇滚"),
            new(217, "Grunge", "垃圾摇滚"),
            new(218, "Progressive rock", "前卫摇滚"),
            new(219, "Rock and roll", "摇滚乐"),
            new(220, "Psychedelic rock", "迷幻摇滚"),
            new(221, "Rhythm and blues", "节奏布鲁斯"),
            new(222, "Soul music", "灵魂乐"),
            new(223, "Reggae", "雷鬼乐"),
            new(224, "Country", "乡村音乐"),
            new(225, "Swing music", "摇摆乐"),
            new(226, "Bluegrass", "蓝草音乐"),
            new(227, "Funk", "放克音乐"),
            new(228, "Folk music", "民谣音乐"),
            new(229, "Middle Eastern music", "中东音乐"),
            new(230, "Jazz", "爵士乐"),
            new(231, "Disco", "迪斯科"),
            new(232, "Classical music", "古典音乐"),
            new(233, "Opera", "歌剧"),
            new(234, "Electronic music", "电子音乐"),
            new(235, "House music", "浩室音乐"),
            new(236, "Techno", "科技舞曲"),
            new(237, "Dubstep", "回响贝斯舞曲"),
            new(238, "Drum and bass", "鼓打贝斯音乐"),
            new(239, "Electronica", "电子乐"),
            new(240, "Electronic dance music", "电子舞曲"),
            new(241, "Ambient music", "氛围音乐"),
            new(242, "Trance music", "迷幻舞曲"),
            new(243, "Music of Latin America", "拉丁美洲音乐"),
            new(244, "Salsa music", "萨尔萨音乐"),
            new(245, "Flamenco", "弗拉门戈"),
            new(246, "Blues", "布鲁斯"),
            new(247, "Music for children", "儿童音乐"),
            new(248, "New-age music", "新世纪音乐"),
            new(249, "Vocal music", "声乐"),
            new(250, "A capella", "无伴奏合唱"),
            new(251, "Music of Africa", "非洲音乐"),
            new(252, "Afrobeat", "非洲节拍音乐"),
            new(253, "Christian music", "基督教音乐"),
            new(254, "Gospel music", "福音音乐"),
            new(255, "Music of Asia", "亚洲音乐"),
            new(256, "Carnatic music", "卡纳提克音乐"),
            new(257, "Music of Bollywood", "宝莱坞音乐"),
            new(258, "Ska", "斯卡音乐"),
            new(259, "Traditional music", "传统音乐"),
            new(260, "Independent music", "独立音乐"),
            new(261, "Song", "歌曲"),
            new(262, "Background music", "背景音乐"),
            new(263, "Theme music", "主题音乐"),
            new(264, "Jingle (music)", "广告短曲"),
            new(265, "Soundtrack music", "原声音乐"),
            new(266, "Lullaby", "摇篮曲"),
            new(267, "Video game music", "电子游戏音乐"),
            new(268, "Christmas music", "圣诞音乐"),
            new(269, "Dance music", "舞曲"),
            new(270, "Wedding music", "婚礼音乐"),
            new(271, "Happy music", "欢快音乐"),
            new(272, "Sad music", "悲伤音乐"),
            new(273, "Tender music", "柔情音乐"),
            new(274, "Exciting music", "激昂音乐"),
            new(275, "Angry music", "愤怒音乐"),
            new(276, "Scary music", "惊悚音乐"),
            new(277, "Wind", "风声"),
            new(278, "Rustling leaves", "树叶沙沙声"),
            new(279, "Wind noise (microphone)", "麦克风风噪"),
            new(280, "Thunderstorm", "雷暴"),
            new(281, "Thunder", "雷声"),
            new(282, "Water", "水声"),
            new(283, "Rain", "雨声"),
            new(284, "Raindrop", "雨滴声"),
            new(285, "Rain on surface", "雨打表面声"),
            new(286, "Stream", "溪流"),
            new(287, "Waterfall", "瀑布"),
            new(288, "Ocean", "海洋"),
            new(289, "Waves, surf", "海浪、拍岸浪"),
            new(290, "Steam", "蒸汽"),
            new(291, "Gurgling", "咕噜水声"),
            new(292, "Fire", "火焰"),
            new(293, "Crackle", "噼啪声"),
            new(294, "Vehicle", "交通工具"),
            new(295, "Boat, Water vehicle", "船、水上交通工具"),
            new(296, "Sailboat, sailing ship", "帆船"),
            new(297, "Rowboat, canoe, kayak", "划艇、独木舟、皮划艇"),
            new(298, "Motorboat, speedboat", "机动船、快艇"),
            new(299, "Ship", "轮船"),
            new(300, "Motor vehicle (road)", "道路机动车"),
            new(301, "Car", "汽车"),
            new(302, "Vehicle horn, car horn, honking", "车辆喇叭、汽车鸣笛"),
            new(303, "Toot", "短鸣笛"),
            new(304, "Car alarm", "汽车警报器"),
            new(305, "Power windows, electric windows", "电动车窗"),
            new(306, "Skidding", "打滑声"),
            new(307, "Tire squeal", "轮胎尖叫"),
            new(308, "Car passing by", "汽车驶过"),
            new(309, "Race car, auto racing", "赛车、汽车竞速"),
            new(310, "Truck", "卡车"),
            new(311, "Air brake", "气刹"),
            new(312, "Air horn, truck horn", "气喇叭、卡车喇叭"),
            new(313, "Reversing beeps", "倒车提示音"),
            new(314, "Ice cream truck, ice cream van", "冰淇淋车"),
            new(315, "Bus", "公交车"),
            new(316, "Emergency vehicle", "紧急车辆"),
            new(317, "Police car (siren)", "警车警笛"),
            new(318, "Ambulance (siren)", "救护车警笛"),
            new(319, "Fire engine, fire truck (siren)", "消防车警笛"),
            new(320, "Motorcycle", "摩托车"),
            new(321, "Traffic noise, roadway noise", "交通噪声、道路噪声"),
            new(322, "Rail transport", "轨道交通"),
            new(323, "Train", "火车"),
            new(324, "Train whistle", "火车汽笛"),
            new(325, "Train horn", "火车喇叭"),
            new(326, "Railroad car, train wagon", "铁路车辆、火车车厢"),
            new(327, "Train wheels squealing", "火车车轮尖叫"),
            new(328, "Subway, metro, underground", "地铁"),
            new(329, "Aircraft", "飞机"),
            new(330, "Aircraft engine", "飞机发动机"),
            new(331, "Jet engine", "喷气发动机"),
            new(332, "Propeller, airscrew", "螺旋桨"),
            new(333, "Helicopter", "直升机"),
            new(334, "Fixed-wing aircraft, airplane", "固定翼飞机"),
            new(335, "Bicycle", "自行车"),
            new(336, "Skateboard", "滑板"),
            new(337, "Engine", "发动机"),
            new(338, "Light engine (high frequency)", "轻型发动机（高频）"),
            new(339, "Dental drill, dentist's drill", "牙钻"),
            new(340, "Lawn mower", "割草机"),
            new(341, "Chainsaw", "链锯"),
            new(342, "Medium engine (mid frequency)", "中型发动机（中频）"),
            new(343, "Heavy engine (low frequency)", "重型发动机（低频）"),
            new(344, "Engine knocking", "发动机敲击声"),
            new(345, "Engine starting", "发动机启动"),
            new(346, "Idling", "发动机怠速"),
            new(347, "Accelerating, revving, vroom", "加速、轰油门"),
            new(348, "Door", "门"),
            new(349, "Doorbell", "门铃"),
            new(350, "Ding-dong", "叮咚门铃声"),
            new(351, "Sliding door", "推拉门"),
            new(352, "Slam", "猛关声"),
            new(353, "Knock", "敲门声"),
            new(354, "Tap", "轻敲声"),
            new(355, "Squeak", "吱呀声"),
            new(356, "Cupboard open or close", "橱柜开关"),
            new(357, "Drawer open or close", "抽屉开关"),
            new(358, "Dishes, pots, and pans", "餐具、锅碗瓢盆"),
            new(359, "Cutlery, silverware", "刀叉餐具"),
            new(360, "Chopping (food)", "切菜声"),
            new(361, "Frying (food)", "煎炸声"),
            new(362, "Microwave oven", "微波炉"),
            new(363, "Blender", "搅拌机"),
            new(364, "Water tap, faucet", "水龙头"),
            new(365, "Sink (filling or washing)", "水槽注水或清洗"),
            new(366, "Bathtub (filling or washing)", "浴缸注水或清洗"),
            new(367, "Hair dryer", "吹风机"),
            new(368, "Toilet flush", "冲厕所"),
            new(369, "Toothbrush", "牙刷"),
            new(370, "Electric toothbrush", "电动牙刷"),
            new(371, "Vacuum cleaner", "吸尘器"),
            new(372, "Zipper (clothing)", "衣物拉链"),
            new(373, "Keys jangling", "钥匙叮当声"),
            new(374, "Coin (dropping)", "硬币掉落"),
            new(375, "Scissors", "剪刀"),
            new(376, "Electric shaver, electric razor", "电动剃须刀"),
            new(377, "Shuffling cards", "洗牌声"),
            new(378, "Typing", "打字"),
            new(379, "Typewriter", "打字机"),
            new(380, "Computer keyboard", "电脑键盘"),
            new(381, "Writing", "书写"),
            new(382, "Alarm", "警报"),
            new(383, "Telephone", "电话"),
            new(384, "Telephone bell ringing", "电话铃响"),
            new(385, "Ringtone", "手机铃声"),
            new(386, "Telephone dialing, DTMF", "电话拨号音"),
            new(387, "Dial tone", "拨号等待音"),
            new(388, "Busy signal", "忙音"),
            new(389, "Alarm clock", "闹钟"),
            new(390, "Siren", "警笛"),
            new(391, "Civil defense siren", "防空警报"),
            new(392, "Buzzer", "蜂鸣器"),
            new(393, "Smoke detector, smoke alarm", "烟雾报警器"),
            new(394, "Fire alarm", "火灾警报"),
            new(395, "Foghorn", "雾笛"),
            new(396, "Whistle", "哨声"),
            new(397, "Steam whistle", "蒸汽汽笛"),
            new(398, "Mechanisms", "机械装置"),
            new(399, "Ratchet, pawl", "棘轮、棘爪"),
            new(400, "Clock", "时钟"),
            new(401, "Tick", "滴答声"),
            new(402, "Tick-tock", "滴答节拍"),
            new(403, "Gears", "齿轮"),
            new(404, "Pulleys", "滑轮"),
            new(405, "Sewing machine", "缝纫机"),
            new(406, "Mechanical fan", "机械风扇"),
            new(407, "Air conditioning", "空调"),
            new(408, "Cash register", "收银机"),
            new(409, "Printer", "打印机"),
            new(410, "Camera", "相机"),
            new(411, "Single-lens reflex camera", "单反相机"),
            new(412, "Tools", "工具"),
            new(413, "Hammer", "锤子"),
            new(414, "Jackhammer", "风镐"),
            new(415, "Sawing", "锯切"),
            new(416, "Filing (rasp)", "锉削"),
            new(417, "Sanding", "打磨"),
            new(418, "Power tool", "电动工具"),
            new(419, "Drill", "钻孔机"),
            new(420, "Explosion", "爆炸"),
            new(421, "Gunshot, gunfire", "枪声、射击声"),
            new(422, "Machine gun", "机枪"),
            new(423, "Fusillade", "密集枪声"),
            new(424, "Artillery fire", "炮火"),
            new(425, "Cap gun", "玩具火药枪"),
            new(426, "Fireworks", "烟花"),
            new(427, "Firecracker", "爆竹"),
            new(428, "Burst, pop", "爆裂、砰声"),
            new(429, "Eruption", "喷发"),
            new(430, "Boom", "轰鸣"),
            new(431, "Wood", "木材"),
            new(432, "Chop", "砍劈声"),
            new(433, "Splinter", "木材碎裂声"),
            new(434, "Crack", "裂响"),
            new(435, "Glass", "玻璃"),
            new(436, "Chink, clink", "叮当碰撞声"),
            new(437, "Shatter", "碎裂声"),
            new(438, "Liquid", "液体"),
            new(439, "Splash, splatter", "飞溅声"),
            new(440, "Slosh", "晃荡水声"),
            new(441, "Squish", "挤压湿响"),
            new(442, "Drip", "滴水声"),
            new(443, "Pour", "倾倒液体"),
            new(444, "Trickle, dribble", "细流、滴流"),
            new(445, "Gush", "涌流声"),
            new(446, "Fill (with liquid)", "注满液体"),
            new(447, "Spray", "喷洒声"),
            new(448, "Pump (liquid)", "液体泵"),
            new(449, "Stir", "搅拌"),
            new(450, "Boiling", "沸腾"),
            new(451, "Sonar", "声呐"),
            new(452, "Arrow", "箭矢"),
            new(453, "Whoosh, swoosh, swish", "呼啸、挥动声"),
            new(454, "Thump, thud", "闷响、重击声"),
            new(455, "Thunk", "咚声"),
            new(456, "Electronic tuner", "电子调音器"),
            new(457, "Effects unit", "效果器"),
            new(458, "Chorus effect", "合唱效果"),
            new(459, "Basketball bounce", "篮球拍击"),
            new(460, "Bang", "砰响"),
            new(461, "Slap, smack", "拍击、啪声"),
            new(462, "Whack, thwack", "猛击声"),
            new(463, "Smash, crash", "撞碎、碰撞声"),
            new(464, "Breaking", "破裂"),
            new(465, "Bouncing", "弹跳声"),
            new(466, "Whip", "鞭响"),
            new(467, "Flap", "拍打声"),
            new(468, "Scratch", "抓挠声"),
            new(469, "Scrape", "刮擦声"),
            new(470, "Rub", "摩擦声"),
            new(471, "Roll", "滚动声"),
            new(472, "Crushing", "碾压声"),
            new(473, "Crumpling, crinkling", "揉皱、窸窣声"),
            new(474, "Tearing", "撕裂声"),
            new(475, "Beep, bleep", "哔哔声"),
            new(476, "Ping", "叮声"),
            new(477, "Ding", "叮铃声"),
            new(478, "Clang", "铛声"),
            new(479, "Squeal", "尖锐吱叫声"),
            new(480, "Creak", "嘎吱声"),
            new(481, "Rustle", "窸窣声"),
            new(482, "Whir", "嗡转声"),
            new(483, "Clatter", "哗啦碰撞声"),
            new(484, "Sizzle", "滋滋声"),
            new(485, "Clicking", "咔哒声"),
            new(486, "Clickety-clack", "咔嗒咔嗒声"),
            new(487, "Rumble", "隆隆声"),
            new(488, "Plop", "扑通声"),
            new(489, "Jingle, tinkle", "叮当声"),
            new(490, "Hum", "低沉嗡声"),
            new(491, "Zing", "嗖鸣声"),
            new(492, "Boing", "嘣声"),
            new(493, "Crunch", "嘎吱碎裂声"),
            new(494, "Silence", "静音"),
            new(495, "Sine wave", "正弦波"),
            new(496, "Harmonic", "谐波"),
            new(497, "Chirp tone", "啁啾测试音"),
            new(498, "Sound effect", "音效"),
            new(499, "Pulse", "脉冲声"),
            new(500, "Inside, small room", "室内小房间"),
            new(501, "Inside, large room or hall", "室内大房间或大厅"),
            new(502, "Inside, public space", "室内公共空间"),
            new(503, "Outside, urban or manmade", "室外城市或人工环境"),
            new(504, "Outside, rural or natural", "室外乡村或自然环境"),
            new(505, "Reverberation", "混响"),
            new(506, "Echo", "回声"),
            new(507, "Noise", "噪声"),
            new(508, "Environmental noise", "环境噪声"),
            new(509, "Static", "静电杂音"),
            new(510, "Mains hum", "电源嗡声"),
            new(511, "Distortion", "失真"),
            new(512, "Sidetone", "侧音"),
            new(513, "Cacophony", "嘈杂声"),
            new(514, "White noise", "白噪声"),
            new(515, "Pink noise", "粉红噪声"),
            new(516, "Throbbing", "搏动声"),
            new(517, "Vibration", "振动"),
            new(518, "Television", "电视"),
            new(519, "Radio", "收音机"),
            new(520, "Field recording", "现场录音")]);

        // Guards against entries being added or removed. Throwing here surfaces on first use of
        // the class as a TypeInitializationException instead of a silently partial catalog.
        if (labels.Length != ClassCount)
        {
            throw new InvalidOperationException("The YAMNet Chinese display catalog must cover all 521 source classes.");
        }

        // Walks the table once, requiring entry i to carry index i. For example, if rows 4 and 5
        // were swapped, position 4 would hold index 5 and the check would throw.
        for (var expectedIndex = 0; expectedIndex < labels.Length; expectedIndex++)
        {
            if (labels[expectedIndex].SourceClassIndex != expectedIndex)
            {
                throw new InvalidOperationException("The YAMNet Chinese display catalog must remain in source-index order.");
            }
        }

        // Only a table that passed both checks reaches the static fields above.
        return labels;
    }

    /// <summary>
    /// Tests single UTF-16 chars against two well-known Unicode blocks: CJK Unified Ideographs
    /// Extension A (U+3400–U+4DBF) and CJK Unified Ideographs (U+4E00–U+9FFF). Ideographs outside
    /// the Basic Multilingual Plane arrive as surrogate pairs and do not count, and CJK punctuation
    /// such as the enumeration comma is not in either range.
    /// </summary>
    private static bool ContainsChinese(string value) =>
        value.Any(character => character is >= '\u3400' and <= '\u4DBF' or >= '\u4E00' and <= '\u9FFF');

    /// <summary>
    /// Only basic Latin A–Z and a–z count as letters here. Fullwidth Latin letters and other
    /// scripts do not, so they do not cause rejection in GetLegacyChineseLabelOrFallback.
    /// </summary>
    private static bool ContainsAsciiLetter(string value) =>
        value.Any(character => character is >= 'A' and <= 'Z' or >= 'a' and <= 'z');

    /// <summary>
    /// Composite dictionary key. As a record struct it compares by both fields, with the string
    /// compared by default, ordinal and case-sensitive equality, which makes the pair lookup exact.
    /// </summary>
    private readonly record struct SourceLabelKey(int SourceClassIndex, string SourceLabel);
}
