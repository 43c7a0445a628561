/*
 * Stores every line of player-facing text under a string key, together with the Russian spellings
 * of generated names. Each key in T maps to a two-entry array: English at index 0 and Russian at
 * index 1. These match the first two positions of Codes. The static constructor fills More once,
 * before any member of Texts is first used. It puts each further language's table at the position
 * of its code in Codes, so Codes is the one index shared by both stores. GameNames turns the
 * game's language names into those codes, and Ru is a separate table for name parts and whole
 * names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LivingFactions.Core
{
    /// <summary>
    ///     Every phrase the mod can show the player, in every supported language.
    /// </summary>
    public static partial class Texts
    {
        /// <summary>
        /// Runs once, after every static field initializer below has run, whatever their position
        /// in the text. Codes and More therefore already exist when these lines index into them.
        /// Each line writes a different slot, so their order among themselves does not matter. If
        /// any line throws, the runtime wraps the error in a TypeInitializationException. That
        /// includes an exception from a table method or an index of -1. Every later access to any
        /// member of Texts then fails with the same exception for the rest of the process, not only
        /// access to the language that caused it.
        /// </summary>
        static Texts()
        {
            // Array.IndexOf does an exact, case-sensitive search of Codes. "pl" sits at position
            // 2, so this fills More[2]. If the code were renamed or removed from Codes, IndexOf
            // would return -1 and More[-1] would throw IndexOutOfRangeException inside the static
            // constructor. So each string here must match an entry in Codes character for
            // character.
            More[Array.IndexOf(Codes, "pl")] = Table_pl();
            // "de" is at position 3 of Codes, so the German table lands in More[3]. If two lines
            // named the same code, the later assignment would silently replace the earlier table
            // in that slot.
            More[Array.IndexOf(Codes, "de")] = Table_de();
            // "fr" is at position 4 of Codes, so this sets More[4]. Reordering Codes needs no
            // change here, because each slot is found by looking up the code rather than by a
            // fixed number.
            More[Array.IndexOf(Codes, "fr")] = Table_fr();
            // "es" is at position 5 of Codes, so the Spanish table goes to More[5]. Both this code
            // and its position must stay in step with the "Spanish" entry of GameNames, which maps
            // to the same code.
            More[Array.IndexOf(Codes, "es")] = Table_es();
            // "pt" is at position 6, the last slot of More, which has length 7. This single table
            // serves both "Portuguese_Brazilian" and "Portuguese_European", because GameNames maps
            // both of those names to "pt".
            More[Array.IndexOf(Codes, "pt")] = Table_pt();
        }

        /// <summary>
        /// A code's position here is the index shared by the stores. Positions 0 and 1 ("en", "ru")
        /// line up with the two entries of every T array. Positions 2 to 6 are the More slots the
        /// static constructor fills. A new language needs three things: its code appended here, a
        /// matching line in the constructor, and a table method. More grows on its own because its
        /// size is read from Codes.Length. This field must stay textually above More. Static
        /// initializers run in text order, so if it moved below, Codes would still be null when
        /// More reads its Length, and type initialization would fail.
        /// </summary>
        public static readonly string[] Codes = { "en", "ru", "pl", "de", "fr", "es", "pt" };

        /// <summary>
        /// The array is created with Codes.Length slots, which is 7, and every slot starts as null.
        /// The constructor fills only slots 2 to 6. Slots 0 and 1 stay null, because English and
        /// Russian live inside T instead. A code added to Codes without a constructor line also
        /// leaves its slot null.
        /// </summary>
        static readonly Dictionary<string, string>[] More = new Dictionary<string, string>[Codes.Length];

        /// <summary>
        /// Maps the game's language names to codes in Codes, and more than one name may map to the
        /// same code: both Portuguese variants give "pt". Keys use the default string comparer,
        /// which is ordinal and case-sensitive, so "english" would not match "English". A game
        /// language not listed here has no entry. Each value should be a code present in Codes.
        /// Adding a key twice in this initializer throws ArgumentException while the type is being
        /// initialized.
        /// </summary>
        public static readonly Dictionary<string, string> GameNames = new Dictionary<string, string>
        {
            { "English", "en" },
            { "Russian", "ru" },
            { "Polish", "pl" },
            { "German", "de" },
            { "French", "fr" },
            { "Spanish", "es" },
            { "Portuguese_Brazilian", "pt" },
            { "Portuguese_European", "pt" }
        };

        /// <summary>
        /// Each value array holds exactly two strings, English then Russian, in the order of the
        /// first two codes. Keys are grouped by prefix, such as tier_, b_, ev_, ui_, fc_ and bark_.
        /// Named tokens like {f}, {s} or {r0} are not composite-format items, so string.Format
        /// would throw FormatException on them. Numbered lines follow composite format, and the
        /// Russian may reorder the items. For example, ui_buy with 5, "дерево", 40 gives "Buy 5
        /// дерево for 40 coins" and "Купить: дерево ×5 за 40 монет". Variant numbering differs
        /// between groups: some count from 0, others have a bare key followed by 1 and 2.
        /// ui_ware_locked starts with a space and fc_faction ends with ": ", so both are written to
        /// join other text.
        /// </summary>
        static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]>
        {
            { "tier_Camp", new[] { "camp", "лагерь" } },
            { "tier_Hamlet", new[] { "hamlet", "хутор" } },
            { "tier_Village", new[] { "village", "деревня" } },
            { "tier_Town", new[] { "town", "городок" } },
            { "tier_City", new[] { "city", "город" } },

            { "res_Wood", new[] { "wood", "дерево" } },
            { "res_Stone", new[] { "stone", "камень" } },
            { "res_Food", new[] { "food", "еда" } },
            { "res_Metal", new[] { "metal", "металл" } },
            { "res_Coins", new[] { "coins", "монеты" } },

            { "b_Campfire", new[] { "campfire", "костёр" } },
            { "b_Hut", new[] { "hut", "хижина" } },
            { "b_House", new[] { "house", "дом" } },
            { "b_Longhouse", new[] { "longhouse", "длинный дом" } },
            { "b_Storehouse", new[] { "storehouse", "склад" } },
            { "b_Woodcutter", new[] { "woodcutter's lodge", "двор лесоруба" } },
            { "b_Stonecutter", new[] { "stonecutter's yard", "двор каменотёса" } },
            { "b_Farm", new[] { "farm", "ферма" } },
            { "b_HunterLodge", new[] { "hunter's lodge", "охотничий домик" } },
            { "b_Smithy", new[] { "smithy", "кузница" } },
            { "b_Watchtower", new[] { "watchtower", "сторожевая вышка" } },
            { "b_Market", new[] { "market", "рынок" } },
            { "b_Palisade", new[] { "palisade", "частокол" } },
            { "b_GreatHall", new[] { "great hall", "большой чертог" } },

            { "st_War", new[] { "at war", "война" } },
            { "st_Hostile", new[] { "hostile", "вражда" } },
            { "st_Wary", new[] { "wary", "настороженность" } },
            { "st_Neutral", new[] { "neutral", "нейтралитет" } },
            { "st_Friendly", new[] { "friendly", "дружба" } },
            { "st_Allied", new[] { "allied", "союз" } },

            { "tr_Peace", new[] { "peace", "мир" } },
            { "tr_War", new[] { "war", "война" } },
            { "tr_Alliance", new[] { "alliance", "союз" } },

            { "ev_FactionFounded", new[] { "{f} have come to these lands.", "В эти земли пришла новая сила: {f}." } },
            { "ev_SettlementFounded", new[] { "A new settlement is founded: {s} ({f}).", "Основано поселение {s} ({f})." } },
            { "ev_BuildingStarted", new[] { "{s}: work begins on a {b}.", "{s}: начато строительство — {b}." } },
            { "ev_BuildingCompleted", new[] { "{s}: a {b} is finished.", "{s}: построено — {b}." } },
            { "ev_TierUp", new[] { "{s} has grown into a {t}.", "{s} разрастается: теперь это {t}." } },
            { "ev_Starvation", new[] { "Hunger in {s}.", "Голод в поселении {s}." } },
            { "ev_GoodHarvest", new[] { "{s}: a rich harvest fills the stores.", "{s}: богатый урожай наполнил закрома." } },
            { "ev_Sickness", new[] { "{s}: a sickness takes its toll.", "{s}: мор унёс жизни жителей." } },
            { "ev_BeastAttack", new[] { "{s}: beasts from the wilds attack.", "{s}: нападение тварей из дикой глуши." } },
            { "ev_Newcomers", new[] { "{s}: wanderers settle down here.", "{s}: странники осели в поселении." } },
            { "ev_WarDeclared", new[] { "War! {f} take up arms against {o}.", "Война! {f} и {o} теперь враги." } },
            { "ev_PeaceMade", new[] { "Peace: {f} and {o} lay down their arms.", "Мир: {f} и {o} сложили оружие." } },
            { "ev_AllianceFormed", new[] { "Alliance: {f} and {o} swear oaths.", "Союз: {f} и {o} обменялись клятвами." } },
            { "ev_AllianceBroken", new[] { "The alliance of {f} and {o} is broken.", "Союз расторгнут: {f} и {o}." } },
            { "ev_RaidWon", new[] { "Raid: {f} plunder {s}.", "Набег: {s} разграблен. Нападавшие — {f}." } },
            { "ev_RaidRepelled", new[] { "{s} throws back a raid by {f}.", "Набег отбит: {s} выстоял. Нападавшие — {f}." } },
            { "ev_BuildingDestroyed", new[] { "{s}: the {b} burns down.", "{s}: сожжено — {b}." } },
            { "ev_SettlementCaptured", new[] { "{s} is captured by {f}.", "{s} захвачен. Новые хозяева — {f}." } },
            { "ev_SettlementDestroyed", new[] { "{s} lies abandoned in ruins.", "{s} покинут и лежит в руинах." } },
            { "ev_TradeCaravan", new[] { "Caravan between {s} and {s2}: {r0} for {r1}.", "Караван {s} — {s2}. Обмен: {r0} / {r1}." } },
            { "ev_Incident_good0", new[] { "{f} and {o}: a marriage binds two families.", "{f} и {o}: свадьба породнила два рода." } },
            { "ev_Incident_good1", new[] { "{f} and {o}: a shared feast is remembered fondly.", "{f} и {o}: общий пир запомнился добром." } },
            { "ev_Incident_good2", new[] { "{f} and {o}: lost hunters are returned safely.", "{f} и {o}: заблудившихся охотников вернули домой." } },
            { "ev_Incident_good3", new[] { "{f} and {o}: gifts are exchanged.", "{f} и {o}: обмен дарами." } },
            { "ev_Incident_bad0", new[] { "{f} and {o}: a quarrel over hunting grounds.", "{f} и {o}: ссора из-за охотничьих угодий." } },
            { "ev_Incident_bad1", new[] { "{f} and {o}: cattle go missing.", "{f} и {o}: пропал скот, подозревают соседей." } },
            { "ev_Incident_bad2", new[] { "{f} and {o}: a duel ends in blood.", "{f} и {o}: поединок закончился кровью." } },
            { "ev_Incident_bad3", new[] { "{f} and {o}: an insult at the feast.", "{f} и {o}: оскорбление на пиру." } },
            { "ev_PlayerWar_player", new[] { "{p} declares war on {f}.", "{p} объявляет войну. Враг — {f}." } },
            { "ev_PlayerWar_faction", new[] { "{f} will suffer {p} no longer: war!", "{f}: терпение лопнуло. {p} — враг." } },
            { "ev_PlayerPeace", new[] { "Peace between {f} and {p}.", "Мир: {f} и {p} сложили оружие." } },
            { "ev_PlayerAlliance", new[] { "{f} and {p} are now allies.", "Союз: {f} и {p} теперь союзники." } },
            { "ev_PlayerAllianceBroken", new[] { "The alliance of {f} and {p} is over.", "Союз расторгнут: {f} и {p}." } },
            { "ev_PlayerGift", new[] { "{p} brings gifts to {s}.", "{p} приносит дары в {s}." } },
            { "ev_ExpeditionOut", new[] { "{s} sends a band out for {r}.", "Из {s} ушёл отряд за ресурсом: {r}." } },
            { "ev_ExpeditionBack", new[] { "A band is back at {s} with {n} {r}.", "Отряд вернулся в {s}: {r}, {n}." } },
            { "ev_SquadLost", new[] { "A band from {s} did not come back.", "Отряд из {s} не вернулся." } },
            { "ev_RaidMarch", new[] { "{f} march from {s2} on {s}.", "{f} выступили из {s2} на {s}." } },
            { "ev_CampaignBegun", new[] { "{f} make ready to take {s}: their scouts are out.", "{f} готовятся взять {s}: их разведчики в пути." } },
            { "ev_CampaignScouted", new[] { "The scouts of {f} are back from {s}.", "Разведчики фракции {f} вернулись от {s}." } },
            { "ev_CampaignCamp", new[] { "{f} set up a war camp at {s}, on the way to {s2}.", "{f} разбили военный лагерь {s} на пути к {s2}." } },
            { "ev_CampaignAssault", new[] { "{f} march from their camp at {s2} on {s}.", "{f} выступили из лагеря {s2} на {s}." } },
            { "ev_CampaignWon", new[] { "{f} have taken {s}.", "{f} взяли {s}." } },
            { "ev_CampaignOver", new[] { "{f} give up their campaign against {s}.", "{f} отказались от похода на {s}." } },
            { "ev_CampaignOver_strong", new[] { "{f} call off their campaign against {s}: it is too strongly held.", "{f} отменили поход на {s}: там слишком сильная оборона." } },
            { "ev_CampaignOver_repelled", new[] { "{f} were thrown back from {s} and give up the campaign.", "{f} отбиты от {s} и прекращают поход." } },
            { "ev_CampaignOver_camp", new[] { "{f} lost their war camp and give up the campaign against {s}.", "{f} потеряли военный лагерь и прекращают поход на {s}." } },
            { "ev_CampaignOver_lost", new[] { "{f} have lost {s} again, and their campaign with it.", "{f} снова потеряли {s}, и с ним весь поход." } },
            { "ev_CampaignCounter", new[] { "{f} march from {s2} to take {s} back.", "{f} выступили из {s2}, чтобы отбить {s}." } },
            { "ev_AllyAid", new[] { "{f} send warriors to {s} to stand by {o}.", "{f} шлют воинов в {s} на помощь союзникам: {o}." } },
            { "ev_Migration", new[] { "{n} people leave {s2} to live in {s}.", "Из {s2} в {s} переселяются люди: {n}." } },
            { "ev_OutpostFounded", new[] { "{f} put an outpost up at {s} to send {r} home to {s2}.", "{f} поставили форпост {s}: добывать {r} для {s2}." } },
            { "ev_OutpostFounded_road", new[] { "{f} put a watch post up at {s}, on the long road from {s2}.", "{f} поставили сторожевой форпост {s} на долгой дороге из {s2}." } },
            { "ev_CampaignOver_ours", new[] { "{f} call off their campaign: {s} is theirs already.", "{f} прекращают поход: {s} уже их." } },
            { "ev_CampaignOver_other", new[] { "{f} give up their campaign: {s} has passed into other hands.", "{f} прекращают поход: {s} перешло в чужие руки." } },
            { "ev_CampaignOver_peace", new[] { "Peace ends the campaign of {f} against {s}.", "Мир положил конец походу фракции {f} на {s}." } },
            { "title_squad_Expedition", new[] { "forager", "добытчик" } },
            { "title_squad_Raid", new[] { "warrior", "воин" } },
            { "title_squad_Scouts", new[] { "scout", "разведчик" } },
            { "ev_BuildingWrecked", new[] { "{s}: the {b} lies in ruins.", "{s}: постройка разрушена ({b})." } },
            { "ev_BuildingWrecked_p", new[] { "{p} has wrecked the {b} at {s}.", "{p} разрушает постройку в {s} ({b})." } },
            { "ev_ChiefFell", new[] { "{s} has lost its chief and is without a head.", "Поселение {s} лишилось вождя и осталось без главы." } },
            { "ev_NewChief", new[] { "{s} has chosen a new chief.", "В поселении {s} выбрали нового вождя." } },
            { "ev_PlayerCrimeFound", new[] { "{f} have found out who killed one of their people at {s}: {p}.", "{f} узнали, кто убил их человека в {s}: {p}." } },
            { "ev_PlayerKilledMember", new[] { "{p} spills blood at {s}. {f} will remember.", "{p} пролил кровь в {s}. {f} этого не забудет." } },

            { "ui_talk", new[] { "Talk", "Поговорить" } },
            { "ui_relation", new[] { "Standing", "Отношение" } },
            { "ui_population", new[] { "People", "Жителей" } },
            { "ui_soldiers", new[] { "warriors", "воинов" } },
            { "ui_stock", new[] { "Stores", "Запасы" } },
            { "ui_needs", new[] { "They are short of", "Им не хватает" } },
            { "ui_gift", new[] { "Give a gift", "Преподнести дар" } },
            { "ui_trade", new[] { "Trade", "Торговать" } },
            { "ui_news", new[] { "Ask for news", "Спросить о новостях" } },
            { "ui_politics", new[] { "Ask about their neighbours", "Спросить о соседях" } },
            { "ui_war", new[] { "Declare war", "Объявить войну" } },
            { "ui_peace", new[] { "Offer peace ({0} coins)", "Предложить мир ({0} монет)" } },
            { "ui_alliance", new[] { "Propose an alliance", "Предложить союз" } },
            { "ui_break", new[] { "Break the alliance", "Расторгнуть союз" } },
            { "ui_leave", new[] { "Leave", "Уйти" } },
            { "ui_back", new[] { "Back", "Назад" } },
            { "ui_wares_page", new[] { "Offers: page {0} of {1}", "Товары: страница {0} из {1}" } },
            { "ui_wares_previous", new[] { "Previous offers", "Предыдущие товары" } },
            { "ui_wares_next", new[] { "More offers", "Следующие товары" } },
            { "ui_buy", new[] { "Buy {0} {1} for {2} coins", "Купить: {1} ×{0} за {2} монет" } },
            { "ui_sell", new[] { "Sell {0} {1} for {2} coins", "Продать: {1} ×{0} за {2} монет" } },
            { "ui_give", new[] { "Give {0} x{1}", "Отдать: {0} ×{1}" } },
            { "ui_war_confirm", new[] { "Declare war on the {0}? Their warriors will attack you on sight, and peace will cost silver.", "Объявить войну? {0} будет нападать на вас при встрече, а мир придётся покупать серебром." } },
            { "ui_your_coins", new[] { "Your coins: {0}", "Ваши монеты: {0}" } },
            { "r_pack_full", new[] { "You cannot carry that much.", "Тебе столько не унести." } },
            { "ui_nothing_to_give", new[] { "You carry nothing they would value.", "У вас нет ничего, что они оценили бы." } },
            { "ui_no_news", new[] { "Nothing worth telling.", "Ничего достойного рассказа." } },
            { "ui_day", new[] { "Day {0}", "День {0}" } },
            { "ui_capital", new[] { "capital", "столица" } },
            { "ui_strength", new[] { "Strength", "Сила" } },
            { "ui_settlements", new[] { "settlements", "поселений" } },
            { "ui_chronicle", new[] { "Chronicle of the factions", "Летопись фракций" } },
            { "ui_factions", new[] { "Factions", "Фракции" } },

            { "greet_War", new[] { "You dare come here? Draw steel or run.", "Ты смеешь приходить сюда? Обнажай сталь или беги." } },
            { "greet_Hostile", new[] { "You are not welcome here. Leave.", "Тебе здесь не рады. Уходи." } },
            { "greet_Wary", new[] { "State your business, stranger, and keep your hands where I can see them.", "Говори, зачем пришёл, чужак, и держи руки на виду." } },
            { "greet_Neutral", new[] { "Well met, traveller. What brings you to our fire?", "Здравствуй, путник. Что привело тебя к нашему огню?" } },
            { "greet_Friendly", new[] { "Good to see you again, friend! Sit, share our fire.", "Рады видеть тебя снова, друг! Садись к огню." } },
            { "greet_Allied", new[] { "Hail, sword-brother! Our hall is your hall.", "Привет тебе, брат по оружию! Наш дом — твой дом." } },

            { "r_already_war", new[] { "We are already at war.", "Мы и так воюем." } },
            { "r_war_declared", new[] { "So be it. Your blood will water these fields.", "Да будет так. Твоя кровь напоит эти поля." } },
            { "r_not_at_war", new[] { "There is no war between us.", "Между нами нет войны." } },
            { "r_blood_too_fresh", new[] { "The blood is too fresh. Come back in a day.", "Кровь ещё не остыла. Приходи через день." } },
            { "r_not_enough_coins", new[] { "Words are cheap. Bring the silver.", "Слова дёшевы. Неси серебро." } },
            { "r_peace_made", new[] { "Let there be peace. Do not make us regret it.", "Пусть будет мир. Не заставляй нас пожалеть об этом." } },
            { "r_at_war", new[] { "We are at war. Speak of peace first.", "Мы воюем. Сначала говори о мире." } },
            { "r_already_allied", new[] { "We are already bound by oath.", "Мы уже связаны клятвой." } },
            { "r_not_trusted", new[] { "We do not know you well enough for such oaths.", "Мы недостаточно знаем тебя для таких клятв." } },
            { "r_alliance_made", new[] { "Then we are kin. Your enemies are our enemies.", "Отныне мы родня. Твои враги — наши враги." } },
            { "r_not_allied", new[] { "There is no oath between us.", "Между нами нет клятвы." } },
            { "r_alliance_broken", new[] { "Oathbreaker. We will not forget this.", "Клятвопреступник. Мы этого не забудем." } },
            { "r_no_trade", new[] { "We do not trade with the likes of you.", "С такими, как ты, мы не торгуем." } },
            { "r_deal_refused", new[] { "No deal. We cannot spare that.", "Не пойдёт. Этого мы дать не можем." } },
            { "r_deal_done", new[] { "A fair bargain.", "Честная сделка." } },
            { "r_gift_thanks", new[] { "A generous gift. We will remember it. (+{0})", "Щедрый дар. Мы это запомним. (+{0})" } },
            { "r_gift_meh", new[] { "We accept it.", "Принимаем." } },

            { "night_halt", new[] { "Halt! Who goes there? No strangers near our homes after dark. Turn back!", "Стой! Кто идёт? Ночью чужим у наших домов делать нечего. Уходи!" } },
            { "night_pass", new[] { "...Fine. Stay if you must, but keep your hands off your steel.", "...Ладно. Оставайся, раз пришёл, но руки от стали держи подальше." } },
            { "night_attack", new[] { "You were warned! To arms!", "Тебя предупреждали! К оружию!" } },
            { "night_alarm", new[] { "The night watch of {0} attacks!", "Ночная стража поселения {0} нападает!" } },
            { "msg_thief_count", new[] { "Someone stirs in their sleep... {0}", "Кто-то ворочается во сне... {0}" } },
            { "msg_thief_away", new[] { "You slip away into the dark.", "Вы ускользнули в темноту." } },
            { "msg_night_count", new[] { "The watch waits for you to leave... {0}", "Стража ждёт, когда ты уйдёшь... {0}" } },
            { "msg_night_away", new[] { "The watch lets you go.", "Стража тебя отпустила." } },
            { "msg_thief_alarm", new[] { "Thief! {0} wakes to the alarm!", "Вор! {0} поднимается по тревоге!" } },
            { "night_thief_shout", new[] { "Thief! Wake up, everyone, a thief!", "Вор! Вставайте все, вор!" } },
            { "msg_theft", new[] { "Your theft in {0} has been noticed.", "Вашу кражу в поселении {0} заметили." } },

            { "msg_chronicle_hidden", new[] { "Chronicle hidden ({0} shows it again).", "Хроника скрыта ({0} покажет её снова)." } },
            { "msg_chronicle_shown", new[] { "Chronicle shown ({0} hides it).", "Хроника показана ({0} скроет её)." } },

            { "hud_hunger", new[] { "food is running out", "еда на исходе" } },

            { "relic_title", new[] { "Relic", "Реликвия" } },
            { "relic_unknown", new[] { "Unidentified. Those who made it could tell you what it is - if they trusted you.", "Не опознано. Те, кто это сделал, могли бы рассказать, что это, — если бы доверяли вам." } },
            { "affix_keen", new[] { "keen (+25% damage)", "острая (+25% к урону)" } },
            { "affix_stout", new[] { "stout (+20% armour and block)", "крепкая (+20% к броне и блоку)" } },
            { "affix_light", new[] { "light (half the weight)", "лёгкая (вдвое меньше вес)" } },
            { "affix_lasting", new[] { "lasting (double durability)", "долговечная (двойная прочность)" } },
            { "affix_merchant", new[] { "merchant's (prices -10%, stamina -20%)", "торговая (цены -10%, выносливость -20%)" } },
            { "ui_wares", new[] { "Special wares", "Особые товары" } },
            { "ui_ware_sell", new[] { "{0} x{1} - {2} coins", "{0} ×{1} — {2} монет" } },
            { "ui_ware_relic", new[] { "Relic: {0}, {1} - {2} coins", "Реликвия: {0}, {1} — {2} монет" } },
            { "ui_ware_mystery", new[] { "Unidentified: {0} - {1} coins", "Неопознанное: {0} — {1} монет" } },
            { "ui_ware_locked", new[] { " (needs standing {0})", " (нужно доверие {0})" } },
            { "ui_identify", new[] { "Ask what this is: {0}", "Спросить, что это: {0}" } },
            { "r_identified", new[] { "Ah, that one. It is {0}.", "А, это. Она {0}." } },
            { "r_no_wares", new[] { "We have nothing of that kind for outsiders.", "Для чужаков у нас такого нет." } },
            { "msg_chest_trade", new[] { "{0} bought goods from your chest for {1} coins.", "{0}: из вашего сундука куплено товаров на {1} монет." } },
            { "msg_raid", new[] { "Raid! The {0} fall upon {1}!", "Набег! {0}: нападение на {1}!" } },

            { "fc_head", new[] { "{0} - {1}: {2} people, {3} guards", "{0} — {1}: жителей {2}, стражи {3}" } },
            { "fc_ruin", new[] { "{0} lies in ruins", "{0}: одни развалины" } },
            { "fc_build0", new[] { "raising a {0}, {1}% done", "строят: {0}, готово {1}%" } },
            { "fc_build1", new[] { "hammers ring: a {0} is {1}% up", "стучат молотки: {0}, {1}%" } },
            { "fc_build2", new[] { "all hands on the {0} ({1}%)", "все заняты стройкой: {0} ({1}%)" } },
            { "fc_gather0", new[] { "stocking up on wood and stone", "запасают дерево и камень" } },
            { "fc_gather1", new[] { "crews are out felling and quarrying", "артели ушли рубить лес и ломать камень" } },
            { "fc_quiet0", new[] { "quiet days of work", "тихие рабочие дни" } },
            { "fc_quiet1", new[] { "fields and workshops are busy", "поля и мастерские при деле" } },
            { "fc_quiet2", new[] { "nothing new: the stores are filling", "без перемен: склады наполняются" } },
            { "fc_quiet3", new[] { "folk mend tools and wait for traders", "чинят инструмент и ждут торговцев" } },
            { "fc_starving", new[] { "people are starving", "люди голодают" } },
            { "fc_food_low", new[] { "food is running out", "еда на исходе" } },
            { "fc_raided0", new[] { "licking wounds after a raid", "зализывают раны после набега" } },
            { "fc_raided1", new[] { "burying the dead of the last raid", "хоронят погибших при набеге" } },
            { "fc_war", new[] { "at war with the {0}", "идёт война: {0}" } },
            { "fc_crowded", new[] { "no room left: more houses needed", "тесно: нужны новые дома" } },
            { "fc_unguarded", new[] { "nobody stands guard", "некому нести стражу" } },
            { "fc_no_wood", new[] { "the building site waits for wood", "стройка стоит: нет дерева" } },
            { "fc_grows", new[] { "about to become a {0}", "скоро станет: {0}" } },
            { "fc_rich", new[] { "the coffers are full: good time to trade", "казна полна: самое время торговать" } },
            { "fc_faction", new[] { "{0} ({1} settl., {2} people): ", "{0} (поселений {1}, жителей {2}): " } },
            { "fc_homeless", new[] { "{0}: scattered, no home left", "{0}: рассеяны, дома не осталось" } },
            { "fc_f_war", new[] { "fighting the {0}", "воюют: {0}" } },
            { "fc_f_hunger", new[] { "hunger in {0}", "голод в поселении {0}" } },
            { "fc_f_raided", new[] { "{0} was raided", "на {0} был набег" } },
            { "fc_f_grows", new[] { "{0} is growing into a {1}", "{0} скоро вырастет: {1}" } },
            { "fc_f_builds", new[] { "{0} is building a {1}", "{0} строит: {1}" } },
            { "fc_f_quiet0", new[] { "keeping to themselves", "живут своим чередом" } },
            { "fc_f_quiet1", new[] { "trading and tending fields", "торгуют и пашут" } },
            { "fc_f_quiet2", new[] { "quiet for now", "пока тихо" } },

            { "ui_hire", new[] { "Hire two fighters ({0} coins)", "Нанять двух бойцов ({0} монет)" } },
            { "r_hired", new[] { "They are yours for {0} minutes. Bring them back alive.", "Они с тобой на {0} мин. Верни их живыми." } },
            { "r_hire_full", new[] { "You have swords enough at your back already.", "За тобой и так уже достаточно мечей." } },
            { "r_hire_none", new[] { "We have no fighters to spare.", "Лишних бойцов у нас нет." } },
            { "r_hire_poor", new[] { "Steel costs coin, and you have too little.", "Сталь стоит монет, а у тебя их мало." } },
            { "msg_caravan_out", new[] { "A caravan leaves {0}.", "Из поселения {0} уходит караван." } },
            { "msg_caravan_in", new[] { "A caravan is coming to {0}.", "К поселению {0} идёт караван." } },

            { "menu_title", new[] { "Settings", "Настройки" } },
            { "menu_close", new[] { "Close", "Закрыть" } },
            { "menu_chronicle_edit", new[] { "Customize chronicle", "Настроить хронику" } },
            { "menu_chronicle_drag", new[] { "Drag the chronicle to move it.", "Перетащите хронику мышью." } },
            { "menu_chronicle_fold", new[] { "Collapse", "Свернуть" } },
            { "menu_chronicle_expand", new[] { "Expand", "Развернуть" } },
            { "menu_save", new[] { "Save", "Сохранить" } },
            { "menu_cancel", new[] { "Cancel", "Отмена" } },
            { "menu_on", new[] { "on", "вкл" } },
            { "menu_off", new[] { "off", "выкл" } },
            { "menu_page_general", new[] { "General", "Общее" } },
            { "menu_page_life", new[] { "Villagers", "Жители" } },
            { "menu_page_world", new[] { "World", "Мир" } },
            { "menu_page_sim", new[] { "Factions", "Фракции" } },
            { "menu_note_reload", new[] { "These take effect the next time the world is loaded.", "Эти настройки вступят в силу при следующей загрузке мира." } },
            { "lang_auto", new[] { "as in the game", "как в игре" } },
            { "lang_en", new[] { "English", "English" } },
            { "lang_ru", new[] { "Русский", "Русский" } },
            { "lang_pl", new[] { "Polski", "Polski" } },
            { "lang_de", new[] { "Deutsch", "Deutsch" } },
            { "lang_fr", new[] { "Français", "Français" } },
            { "lang_es", new[] { "Español", "Español" } },
            { "lang_pt", new[] { "Português", "Português" } },

            { "title_Chief", new[] { "chieftain", "вождь" } },
            { "title_Guard", new[] { "guard", "страж" } },
            { "title_Envoy", new[] { "envoy", "посол" } },

            { "envoy_greet", new[] { "Speak freely: here nobody raises a hand against you.", "Говори без опаски: здесь на тебя никто не поднимет руку." } },
            { "envoy_between", new[] { "What stands between us:", "Что стоит между нами:" } },
            { "envoy_r_war", new[] { "We are at war. Peace would cost you {0} coins.", "Мы воюем. Мир обойдётся тебе в {0} монет." } },
            { "envoy_r_theft", new[] { "You were caught stealing from us. For a day we take nothing from your hands.", "Тебя поймали на краже у нас. День мы ничего не примем из твоих рук." } },
            { "envoy_r_blood", new[] { "There is blood between us: our goodwill comes back slowly.", "Между нами кровь: наше расположение возвращается медленно." } },
            { "envoy_r_suspect", new[] { "One of ours died, and eyes turn to you. Nothing is proven yet.", "Погиб один из наших, и взгляды обращаются к тебе. Пока ничего не доказано." } },
            { "envoy_r_damage", new[] { "You struck our buildings.", "Ты бил по нашим постройкам." } },
            { "envoy_r_hostile", new[] { "You raised your hand against our people lately.", "Недавно ты поднял руку на наших людей." } },
            { "envoy_r_side", new[] { "You stand with our enemies, the {0}.", "Ты на стороне наших врагов: {0}." } },
            { "envoy_r_gifts", new[] { "You have given us much lately; each new gift counts for less.", "Ты много дарил нам в последнее время: каждый новый дар значит меньше." } },
            { "envoy_r_old", new[] { "Nothing new; but what you did before is not forgotten yet.", "Ничего нового, но прежнее ещё не забыто." } },

            { "rep_ledger", new[] { "Latest changes of our goodwill:", "Последние изменения нашего отношения:" } },
            { "rep_day", new[] { "day {0}", "день {0}" } },
            { "rep_why_gift", new[] { "gifts", "подарки" } },
            { "rep_why_trade", new[] { "trade", "торговля" } },
            { "rep_why_help", new[] { "help against our enemies", "помощь против наших врагов" } },
            { "rep_why_boss", new[] { "a great beast slain", "убит великий зверь" } },
            { "rep_why_theft", new[] { "theft from our stores", "кража из наших запасов" } },
            { "rep_why_kill", new[] { "our people killed", "убийство наших людей" } },
            { "rep_why_crime", new[] { "an old killing came out", "раскрылось старое убийство" } },
            { "rep_why_attack", new[] { "our people attacked", "нападение на наших людей" } },
            { "rep_why_damage", new[] { "our buildings damaged", "повреждение наших построек" } },
            { "rep_why_wreck", new[] { "one of our buildings torn down", "разрушена наша постройка" } },
            { "rep_why_side", new[] { "whose side you are on in our wars", "на чьей ты стороне в наших войнах" } },
            { "rep_why_drift", new[] { "time: old deeds fade", "время: старое забывается" } },
            { "rep_why_war", new[] { "war declared", "объявлена война" } },
            { "rep_why_peace", new[] { "peace made", "заключён мир" } },
            { "rep_why_broke", new[] { "alliance broken", "разорван союз" } },
            { "rep_why_dev", new[] { "console command", "команда консоли" } },
            { "rep_why_other", new[] { "other", "другое" } },
            { "envoy_r_none", new[] { "Nothing. We hold nothing against you.", "Ничего. Мы не держим на тебя зла." } },
            { "envoy_r_drift_up", new[] { "Left alone, our goodwill toward you comes back toward {0} over the days.", "Если ничего не случится, наше отношение к тебе со временем поднимется к {0}." } },
            { "envoy_r_drift_down", new[] { "Without new deeds, our goodwill toward you fades toward {0} over the days.", "Без новых дел наше отношение к тебе со временем опустится к {0}." } },
            { "title_Raider", new[] { "raider", "налётчик" } },
            { "title_Mercenary", new[] { "hired sword", "наёмник" } },
            { "title_Trader", new[] { "trader", "торговец" } },
            { "title_Escort", new[] { "caravan guard", "охранник каравана" } },

            { "opt_language", new[] { "Language", "Язык" } },
            { "opt_hud", new[] { "Chronicle on screen", "Хроника на экране" } },
            { "opt_messages", new[] { "Messages about great events", "Сообщения о важных событиях" } },
            { "opt_work", new[] { "Villagers work and carry goods", "Жители работают и носят грузы" } },
            { "opt_errands", new[] { "Visits and walks along the road", "Походы в гости и по дороге" } },
            { "opt_sleep", new[] { "Villagers sleep indoors at night", "Ночью жители спят в домах" } },
            { "opt_watch", new[] { "Night watch challenges strangers", "Ночная стража окликает чужаков" } },
            { "opt_rep_decay", new[] { "How fast standing fades", "Скорость угасания отношений" } },
            { "opt_night_attack", new[] { "Chance the night watch attacks", "Шанс нападения ночной стражи" } },
            { "opt_tower", new[] { "A guard on the watchtower", "Стражник на вышке" } },
            { "opt_archers", new[] { "Archers among the fighters", "Лучники среди бойцов" } },
            { "opt_npcs", new[] { "Inhabitants shown per settlement", "Жителей на поселение (видимых)" } },
            { "opt_roads", new[] { "Roads, squares and trails", "Дороги, площади и тропы" } },
            { "opt_lamps", new[] { "Lamp posts along the roads", "Фонари вдоль дорог" } },
            { "opt_road_reach", new[] { "Roads to neighbours within", "Дороги к соседям в пределах" } },
            { "opt_caravans", new[] { "Caravans with an escort", "Караваны с охраной" } },
            { "opt_raids", new[] { "Raids you can see and join", "Набеги, которые видно в мире" } },
            { "opt_chests", new[] { "Goods in chests", "Товары в сундуках" } },
            { "opt_trade", new[] { "Trade", "Торговля" } },
            { "opt_relics", new[] { "Relics and unknown goods", "Реликвии и неопознанные товары" } },
            { "opt_hire", new[] { "Fighters for hire", "Наём бойцов" } },
            { "opt_pace", new[] { "Pace of development", "Скорость развития" } },
            { "opt_wars", new[] { "Wars between factions", "Войны между фракциями" } },
            { "opt_races", new[] { "Factions of the game's races", "Фракции игровых рас" } },
            { "ui_alliance_need", new[] { "An alliance needs their trust: standing {0} of {1}. Gifts, trade and help in a fight earn it.", "Для союза нужно их доверие: отношение {0} из {1}. Его дают подарки, торговля и помощь в бою." } },
            { "ui_alliance_ready", new[] { "They trust you enough to swear an alliance.", "Они доверяют вам достаточно, чтобы заключить союз." } },
            { "ui_gift_hint", new[] { "The number is what a gift earns now. What they are short of counts double; many gifts in a day count for less.", "Число в скобках — сколько даст подарок сейчас. То, чего им не хватает, ценится вдвое; много подарков за день ценятся меньше." } },

            { "affix_fury", new[] { "fury (+25% damage below a third of your health)", "ярость (+25% к урону, когда здоровья меньше трети)" } },
            { "affix_thirst", new[] { "thirst (5% of the damage dealt heals you)", "жажда (5% нанесённого урона лечит вас)" } },
            { "affix_living", new[] { "living (mends itself in the hand)", "живой (сам чинится в руке)" } },

            { "item_LF_WolfFangAxe", new[] { "Wolf Fang", "Волчий Клык" } },
            { "itemd_LF_WolfFangAxe", new[] { "A relic axe of the Wolf Clan. An iron blade, a leather-wrapped haft, a wolf's tail at the end.", "Топор-реликвия Клана Волка. Железное лезвие, обмотанное кожей топорище, волчий хвост на конце." } },
            { "item_LF_StagHornAxe", new[] { "Stag Horn", "Олений Рог" } },
            { "itemd_LF_StagHornAxe", new[] { "A merchant's axe of the Stag Clan. An antler haft, bronze fittings, coins on a chain.", "Купеческий топор Клана Оленя. Топорище из рога, бронзовая оковка, монеты на цепочке." } },
            { "item_LF_RavenWingAxe", new[] { "Raven's Wing", "Воронье Крыло" } },
            { "itemd_LF_RavenWingAxe", new[] { "A long bearded axe of the Raven Clan: blackened steel, a raven's beak on the poll, three feathers. The jarl gives it to whoever beats the raiders attacking a settlement of the clan.", "Длинный бородовидный топор Клана Ворона: воронёная сталь, вороний клюв на обухе, три пера. Ярл дарит его тому, кто одолеет налётчиков, напавших на поселение клана." } },
            { "item_LF_BlackgnawAxe", new[] { "Blackgnaw", "Черногрыз" } },
            { "itemd_LF_BlackgnawAxe", new[] { "A Fuling cleaver of black iron, with a saw for an edge and trophy teeth. Nobody is given it: it is won from the chieftain of the Fulings.", "Тесак фулингов из чёрного железа, с пилой вместо лезвия и зубами-трофеями. Его никому не дарят: его отнимают у вождя фулингов." } },
            { "item_LF_RuneAxe", new[] { "Rune Double-Axe", "Рунный Двусечник" } },
            { "itemd_LF_RuneAxe", new[] { "A double-bladed Dvergr axe of dark alloy and copper, with runes on the blades. The thane of the Hold gives it to an old ally.", "Двусечный топор двергов из тёмного сплава и меди, с рунами на лезвиях. Тан Чертога дарит его давнему союзнику." } },
            { "item_LF_RootAxe", new[] { "Rootgnaw", "Корнегрыз" } },
            { "itemd_LF_RootAxe", new[] { "Knapped flint on a living root, bound with vine, with the brood's amber eye. The chieftain of the Greydwarf Brood carries it.", "Колотый кремень на живом корне, обмотанный лозой, с янтарным глазом выводка. Его носит вождь Выводка грейдворфов." } },
            { "item_LF_BarrowMoonAxe", new[] { "Barrow Moon", "Луна Кургана" } },
            { "itemd_LF_BarrowMoonAxe", new[] { "A crescent axe in rust and patina, with a skull by the socket and grave rags. It lies beside the chieftain of the Draugr Court.", "Топор-полумесяц в ржавчине и патине, с черепом у втулки и могильными лохмотьями. Лежит рядом с вождём Двора драугров." } },
            { "item_LF_GreyBlade", new[] { "Grey Blade", "Серый Меч" } },
            { "itemd_LF_GreyBlade", new[] { "A sword of the Wolf Clan: a straight blade with wolf tracks on the steel, a studded grip, a wolf's head on the pommel.", "Меч Клана Волка: прямой клинок с волчьими следами на стали, рукоять в заклёпках, волчья голова на навершии." } },
            { "item_LF_AntlerBlade", new[] { "Horned Blade", "Рогатый Меч" } },
            { "itemd_LF_AntlerBlade", new[] { "A broad Stag Clan blade engraved with a hunt, a crossguard of branching antler, a grip of horn and bronze.", "Широкий клинок Клана Оленя с гравировкой охоты, гарда из ветвистого рога, рукоять из рога и бронзы." } },
            { "item_LF_BlackBeak", new[] { "Black Beak", "Чёрный Клюв" } },
            { "itemd_LF_BlackBeak", new[] { "A blackened cleaver of the Raven Clan with a beak-like blade, wings on the crossguard and feathers beneath them.", "Воронёный тесак Клана Ворона с клинком в виде клюва, крыльями на гарде и перьями под ними." } },
            { "item_LF_ObsidianSaber", new[] { "Obsidian Sabre", "Обсидиановая Сабля" } },
            { "itemd_LF_ObsidianSaber", new[] { "A curved Fuling sabre: a back of knapped teeth, a bone crossguard, trophy teeth on strings.", "Изогнутая сабля фулингов: обух из колотых зубов, костяная гарда, зубы-трофеи на шнурках." } },
            { "item_LF_RuneSword", new[] { "Rune Sword", "Рунный Меч" } },
            { "itemd_LF_RuneSword", new[] { "A Dvergr sword of dark alloy with glowing runes on both sides, a copper crossguard and a crystal in the pommel.", "Меч двергов из тёмного сплава со светящимися рунами с обеих сторон, медной гардой и кристаллом в навершии." } },
            { "item_LF_RootClub", new[] { "Root Club", "Корневая Дубина" } },
            { "itemd_LF_RootClub", new[] { "A knotty root split at the end around ten flints, with an amber eye by the grip. The guards of the Greydwarf Brood carry it.", "Узловатый корень, расщеплённый на конце вокруг десяти кремней, с янтарным глазом у рукояти. Её носят стражи Выводка грейдворфов." } },
            { "item_LF_RustedBlade", new[] { "Rusted Blade", "Ржавый Меч" } },
            { "itemd_LF_RustedBlade", new[] { "A long, corroded blade of the Draugr Court: a skull on the crossguard, a skull on the pommel, a shroud on the grip.", "Длинный изъеденный клинок Двора драугров: череп на гарде, череп на навершии, саван на рукояти." } },
            { "item_LF_WolfHideShield", new[] { "Wolf Hide Shield", "Щит из Волчьей Шкуры" } },
            { "itemd_LF_WolfHideShield", new[] { "A round shield under a whole grey wolf hide, its tail hanging from beneath the edge, an iron rim and boss. A shield of the Wolf Clan.", "Круглый щит под цельной серой волчьей шкурой, хвост свисает из-под края, железный обод и умбон. Щит Клана Волка." } },
            { "item_LF_StagTrailShield", new[] { "Stag Trail Shield", "Щит Оленьей Тропы" } },
            { "itemd_LF_StagTrailShield", new[] { "Deer hide on a round shield, a bronze binding and boss, two antler tines and bronze coins around the edge. A shield of the Stag Clan.", "Оленья шкура на круглом щите, бронзовая оковка и умбон, два отростка рога и бронзовые монеты по краю. Щит Клана Оленя." } },
            { "item_LF_RavenShield", new[] { "Raven Shield", "Вороний Щит" } },
            { "itemd_LF_RavenShield", new[] { "A tall almond-shaped shield of blackened wood in black leather, a dark steel boss and raven feathers at the top. A shield of the Raven Clan.", "Высокий миндалевидный щит из чернёного дерева в чёрной коже, тёмный стальной умбон и вороньи перья сверху. Щит Клана Ворона." } },
            { "item_LF_BoneShield", new[] { "Bone Shield", "Костяной Щит" } },
            { "itemd_LF_BoneShield", new[] { "One great bone with a rim, a bone boss and two crossed tusks above the edge. A shield of the Fuling Horde.", "Одна огромная кость с ободом, костяным умбоном и двумя скрещёнными клыками над краем. Щит Орды фулингов." } },
            { "item_LF_CopperShield", new[] { "Copper Shield", "Медный Щит" } },
            { "itemd_LF_CopperShield", new[] { "Wrought copper with a rim, bands of runes across the face and a gem in the boss. A shield of the Dvergr Hold.", "Кованая медь с ободом, полосами рун на поле и самоцветом в умбоне. Щит Чертога двергов." } },
            { "item_LF_BarkShield", new[] { "Bark Shield", "Корковый Щит" } },
            { "itemd_LF_BarkShield", new[] { "Five slabs of bark bound with vine, amber resin in the middle and roots past the edge. The guards of the Greydwarf Brood carry it.", "Пять пластов коры, скреплённых лозой, янтарная смола в середине и корни за краем. Его носят стражи Выводка грейдворфов." } },
            { "item_LF_BonePlateShield", new[] { "Bone Plate Shield", "Щит из Костяных Пластин" } },
            { "itemd_LF_BonePlateShield", new[] { "Pale bone scales on a dark backing, an iron rim, a crescent boss and bone charms on strings. A shield of the Draugr Court.", "Бледные костяные чешуйки на тёмной основе, железный обод, умбон-полумесяц и костяные амулеты на шнурках. Щит Двора драугров." } },

            { "ui_thane_gift", new[] { "Accept the thane's gift", "Принять дар тана" } },
            { "r_thane_gift", new[] { "Few outside the Hold have held it. Bear it well, friend of the Dvergr.", "Мало кто вне Чертога держал его в руках. Носи с честью, друг двергов." } },
            { "msg_jarl_gift", new[] { "The jarl of {0} gives you Raven's Wing for your part in the fight.", "Ярл поселения {0} дарит вам Воронье Крыло за помощь в бою." } },

            { "msg_not_yours", new[] { "This belongs to the {0}.", "Это принадлежит: {0}." } },
            { "r_thief", new[] { "\"Our own goods, from your hands? Not today, thief.\"", "«Наше же добро из твоих рук? Не сегодня, вор.»" } },
            { "warn_alliance", new[] { "{0} warn you: strike their people again and the alliance is over.", "{0} предупреждают: ещё один удар по их людям, и союзу конец." } },
            { "warn_war", new[] { "{0} warn you: keep this up and it is war.", "{0} предупреждают: продолжишь, и будет война." } },
            { "warn_trust", new[] { "{0} no longer trust you.", "{0} больше тебе не доверяют." } },

            { "msg_unseen_kill", new[] { "Nobody saw it. For now.", "Никто не видел. Пока." } },

            { "bark_hit", new[] { "Hey! Watch where you swing!", "Эй! Смотри, куда машешь!" } },
            { "bark_hit1", new[] { "Careful, friend!", "Осторожнее, друг!" } },
            { "bark_hit2", new[] { "Do that again and you will regret it.", "Ещё раз, и пожалеешь." } },
            { "bark_to_arms", new[] { "To arms!", "К оружию!" } },
            { "bark_to_arms1", new[] { "Get them!", "Бей его!" } },
            { "msg_trophy_shield", new[] { "The guard has fallen. Its bark shield is yours ({0}).", "Страж пал. Его корковый щит теперь ваш ({0})." } },
            { "msg_trophy_club", new[] { "The guard has fallen. Its root club is yours ({0}).", "Страж пал. Его корневая дубина теперь ваша ({0})." } },
            { "msg_trophy", new[] { "The chieftain has fallen. His axe is yours ({0}).", "Вождь пал. Его топор теперь ваш ({0})." } },
            { "ui_hunt", new[] { "Ask about a hunt", "Спросить об охоте" } },
            { "ui_hunt_offer", new[] { "{0} has troubled these lands long enough. Bring us word of its death and {1} coins are yours.", "{0} слишком долго тревожит эти земли. Принеси весть о его смерти, и {1} монет твои." } },
            { "ui_hunt_take", new[] { "Take the hunt", "Взяться за охоту" } },
            { "ui_hunt_active", new[] { "You are hunting {0}. Come back to any of our chiefs when it is dead.", "Вы охотитесь: {0}. Возвращайтесь к любому нашему вождю, когда он падёт." } },
            { "ui_hunt_claim", new[] { "Claim the bounty ({0} coins)", "Получить награду ({0} монет)" } },
            { "r_hunt_paid", new[] { "So it is dead. Here is your silver, hunter.", "Значит, он мёртв. Вот твоё серебро, охотник." } },
            { "r_hunt_poor", new[] { "Our coffer is too thin for that bounty now. Come back later.", "Сейчас наша казна слишком пуста для такой награды. Приходи позже." } },
            { "r_hunt_none", new[] { "There is no beast left we would pay to see dead.", "Не осталось зверя, за чью смерть мы бы заплатили." } },
            { "msg_boss_slain", new[] { "{0} has fallen. Every faction will hear of it.", "{0} пал. Об этом узнают все фракции." } },
            { "msg_state_restored", new[] { "The world went back to an earlier save, and the factions went back with it (day {0}).", "Мир вернулся к прежнему сохранению, и фракции вернулись вместе с ним (день {0})." } },
            { "msg_state_rewound", new[] { "The factions went back to day {0}.", "Фракции вернулись в день {0}." } },
            { "opt_felling", new[] { "Woodcutters fell trees and plant new ones", "Дровосеки рубят деревья и сажают новые" } },
            { "opt_loot_sweep", new[] { "Settlements clear away loose items", "Поселения убирают брошенные вещи" } },
            { "opt_map_zones", new[] { "Faction lands on the map", "Земли фракций на карте" } },
            { "opt_map_all", new[] { "Every settlement on the map", "Все поселения на карте" } },
            { "opt_map_npcs", new[] { "Faction people on the minimap", "Жители фракций на мини-карте" } },
            { "map_warcamp", new[] { "war camp", "военный лагерь" } },
            { "map_outpost", new[] { "outpost", "форпост" } },
            { "map_roadpost", new[] { "road post", "дорожная застава" } },
            { "map_threat", new[] { "under attack by the {0}", "под ударом: {0}" } },
            { "map_wars", new[] { "at war with {0}", "воюет: {0}" } },

            { "greet_War1", new[] { "Not one step closer.", "Ни шагу ближе." } },
            { "greet_War2", new[] { "Your kind has spilled enough of our blood.", "Такие, как ты, пролили довольно нашей крови." } },
            { "greet_Hostile1", new[] { "Turn around while you still can.", "Поворачивай, пока можешь." } },
            { "greet_Hostile2", new[] { "We remember what you did.", "Мы помним, что ты сделал." } },
            { "greet_Wary1", new[] { "Hm. A stranger. We are watching you.", "Хм. Чужак. Мы за тобой присматриваем." } },
            { "greet_Wary2", new[] { "Trade if you must, then be on your way.", "Торгуй, если надо, и ступай своей дорогой." } },
            { "greet_Wary3", new[] { "No trouble, and there will be no trouble.", "Не шуми — и шума не будет." } },
            { "greet_Neutral1", new[] { "A traveller! The road has been long, by the look of you.", "Путник! Видно, дорога была долгой." } },
            { "greet_Neutral2", new[] { "Peace to you. The chief is by the fire, if you have business.", "Мир тебе. Вождь у огня, если ты по делу." } },
            { "greet_Neutral3", new[] { "New face. Mind the building site, the logs roll.", "Новое лицо. Осторожней у стройки — брёвна катятся." } },
            { "greet_Friendly1", new[] { "There you are! We were just talking about you.", "А вот и ты! Только что тебя вспоминали." } },
            { "greet_Friendly2", new[] { "Welcome back. The stew is hot.", "С возвращением. Похлёбка горячая." } },
            { "greet_Friendly3", new[] { "Good hunting to you, friend.", "Доброй охоты, друг." } },
            { "greet_Allied1", new[] { "Shield-brother! Say the word and we march.", "Брат по щиту! Скажи слово — и мы выступим." } },
            { "greet_Allied2", new[] { "The hall is brighter when you are in it.", "С тобой в доме светлее." } },

            { "bark_wood", new[] { "Good straight pine. This one will make a roof beam.", "Добрая ровная сосна. Пойдёт на стропило." } },
            { "bark_wood1", new[] { "Mind your head, she is about to go!", "Береги голову, сейчас пойдёт!" } },
            { "bark_wood2", new[] { "Blunt again. I sharpen more than I cut.", "Опять затупился. Точу больше, чем рублю." } },
            { "bark_stone", new[] { "Stone does not hurry, and neither do I.", "Камень не торопится, и я не тороплюсь." } },
            { "bark_stone1", new[] { "Another cartload and the wall can go up.", "Ещё воз — и можно класть стену." } },
            { "bark_stone2", new[] { "My back will remember this quarry.", "Спина этот карьер запомнит надолго." } },
            { "bark_farm", new[] { "If the rain holds off, it will be a fair harvest.", "Если дождь повременит, урожай будет добрый." } },
            { "bark_farm1", new[] { "Turnips. Always turnips.", "Репа. Вечно репа." } },
            { "bark_farm2", new[] { "The boars were at the field again last night.", "Ночью кабаны опять лазили на поле." } },
            { "bark_build", new[] { "Hold that beam! Hold it, I said!", "Держи балку! Держи, говорю!" } },
            { "bark_build1", new[] { "A house by the first snow, if the wood lasts.", "К первому снегу будет дом, если леса хватит." } },
            { "bark_haul", new[] { "Make way, this is heavier than it looks.", "Дорогу! Оно тяжелее, чем кажется." } },
            { "bark_haul1", new[] { "To the storehouse, and then I sit down.", "До склада — и сяду." } },
            { "bark_haul2", new[] { "Count it right this time, steward!", "В этот раз считай как следует, ключник!" } },
            { "bark_visit", new[] { "Just looking in on the neighbours.", "Заглянул к соседям." } },
            { "bark_visit1", new[] { "Have you heard the news? Nor have I. That is why I am asking.", "Слыхал новости? Вот и я нет. Потому и хожу, спрашиваю." } },
            { "bark_visit2", new[] { "I lent them an axe in spring. Time it came home.", "Весной одолжил им топор. Пора бы ему домой." } },
            { "bark_road", new[] { "Down the road and back before dark.", "По дороге и обратно — дотемна." } },
            { "bark_road1", new[] { "Checking the snares. Wish me luck.", "Иду проверить силки. Пожелай удачи." } },
            { "bark_idle", new[] { "A moment's rest never hurt the work.", "Минута отдыха делу не вредит." } },
            { "bark_idle1", new[] { "Fine day. For once.", "Славный денёк. В кои-то веки." } },
            { "bark_idle2", new[] { "My feet ache. Rain tomorrow.", "Ноги ноют. Завтра дождь." } },
            { "bark_guard", new[] { "All quiet. I like quiet.", "Всё тихо. Люблю, когда тихо." } },
            { "bark_guard1", new[] { "Keep your blade sheathed inside the fence.", "За оградой клинок держи в ножнах." } },
            { "bark_guard2", new[] { "Greydwarfs at the treeline last night. Three of them.", "Ночью у опушки видели грейдворфов. Троих." } },
            { "bark_tower", new[] { "I can see the smoke of three hearths from up here.", "Отсюда видно дым трёх очагов." } },
            { "bark_tower1", new[] { "Nothing on the road. Yet.", "На дороге никого. Пока." } },
            { "bark_chief", new[] { "A settlement is its people. Remember that.", "Поселение — это люди. Запомни." } },
            { "bark_chief1", new[] { "Come to the fire if you want to talk terms.", "Хочешь говорить о деле — подходи к огню." } },
            { "bark_chief2", new[] { "More hands, more mouths. So it goes.", "Больше рук — больше ртов. Так оно и идёт." } },
            { "bark_trader", new[] { "Furs, salt and iron, and the best price this side of the sea.", "Меха, соль и железо — лучшая цена по эту сторону моря." } },
            { "bark_trader1", new[] { "The road is long, so I will not haggle long.", "Дорога длинная — торговаться долго не стану." } },
            { "bark_trader2", new[] { "They pay well at the next hearth. I hope.", "У соседнего очага платят хорошо. Надеюсь." } },
            { "bark_escort", new[] { "Keep clear of the goods.", "От товара держись подальше." } },
            { "bark_escort1", new[] { "Wolves on the road last trip. Two-legged ones.", "В прошлый раз на дороге были волки. Двуногие." } },
            { "bark_merc", new[] { "Paid till sundown. Point me at something.", "Плачено до заката. Покажи, кого бить." } },
            { "bark_merc1", new[] { "I follow, you lead. Try not to lead us into a troll.", "Я иду, ты ведёшь. Постарайся не привести к троллю." } },
            { "bark_merc2", new[] { "Coin first, songs later.", "Сперва монета, песни потом." } },

            { "hud_elsewhere", new[] { "Elsewhere", "В других краях" } },
            { "hud_news", new[] { "News", "Вести" } },
            { "msg_enter", new[] { "{0} - {1} of the {2}", "{0} — {1}, {2}" } }
        };

        /// <summary>
        /// Maps English name pieces to Russian spellings. The pieces include capitalised stems,
        /// lower-case endings such as "heim", whole given names, and full names with titles. Keys
        /// are compared ordinally and case-sensitively, so "Dal" and "dal", or "Grav" and "grav",
        /// are separate entries with separately cased values. Switching to a case-insensitive
        /// comparer would turn these pairs into duplicates, and this initializer would then throw
        /// while the type is being initialized. Different keys may share a value: "Thor" and "Tor"
        /// both give "Тор". A name with no key here has no Russian form in this table.
        /// </summary>
        static readonly Dictionary<string, string> Ru = new Dictionary<string, string>
        {
            { "Hrafn", "Храфн" }, { "Ulf", "Ульф" }, { "Bjorn", "Бьёрн" }, { "Stein", "Стейн" }, { "Eik", "Эйк" }, { "Skog", "Ског" }, { "Vind", "Винд" }, { "Frost", "Фрост" }, { "Gull", "Гулль" }, { "Jarn", "Ярн" }, { "Hval", "Хваль" }, { "Thor", "Тор" }, { "Sig", "Сиг" }, { "Ask", "Аск" }, { "Dal", "Даль" }, { "Fjall", "Фьялль" }, { "Brim", "Брим" }, { "Ketil", "Кетиль" }, { "Geir", "Гейр" }, { "Orm", "Орм" }, { "heim", "хейм" }, { "stad", "стад" }, { "vik", "вик" }, { "gard", "гард" }, { "by", "бю" }, { "holt", "хольт" }, { "nes", "нес" }, { "dal", "даль" }, { "borg", "борг" }, { "fell", "фелл" }, { "lund", "лунд" }, { "thorp", "торп" }, { "Grak", "Грак" }, { "Zug", "Зуг" }, { "Mok", "Мок" }, { "Urg", "Ург" }, { "Naz", "Наз" }, { "Bol", "Бол" }, { "Dru", "Дру" }, { "Skar", "Скар" }, { "Ghaz", "Газ" }, { "Tor", "Тор" }, { "gash", "гаш" }, { "dum", "дум" }, { "rok", "рок" }, { "nak", "нак" }, { "ghul", "гул" }, { "tar", "тар" }, { "mog", "мог" }, { "Dur", "Дур" }, { "Nid", "Нид" }, { "Brok", "Брок" }, { "Sind", "Синд" }, { "Dval", "Дваль" }, { "Mot", "Мот" }, { "Reg", "Рег" }, { "Alv", "Альв" }, { "Thra", "Тра" }, { "Fund", "Фунд" }, { "hold", "хольд" }, { "smid", "смид" }, { "berg", "берг" }, { "grof", "гроф" }, { "hall", "халль" }, { "Moss", "Мохо" }, { "Root", "Корне" }, { "Thorn", "Терно" }, { "Bark", "Коро" }, { "Gloom", "Мрако" }, { "Fern", "Папоро" }, { "Mire", "Топе" }, { "Knot", "Узло" }, { "hollow", "лог" }, { "nest", "гнездо" }, { "thicket", "чаща" }, { "den", "нора" }, { "grove", "роща" }, { "burrow", "лаз" }, { "Hel", "Хель" }, { "Nar", "Нар" }, { "Dauth", "Дауд" }, { "Grav", "Грав" }, { "Myrk", "Мюрк" }, { "Sot", "Сот" }, { "Rot", "Рот" }, { "Bein", "Бейн" }, { "haug", "хауг" }, { "grav", "грав" }, { "myr", "мюр" }, { "tun", "тун" }, { "hjem", "хьем" }, { "vard", "вард" }, { "Ragnar", "Рагнар" }, { "Ivar", "Ивар" }, { "Gunnar", "Гуннар" }, { "Harald", "Харальд" }, { "Leif", "Лейф" }, { "Torsten", "Торстен" }, { "Hakon", "Хакон" }, { "Eirik", "Эйрик" }, { "Knut", "Кнут" }, { "Olaf", "Олаф" }, { "Sigurd", "Сигурд" }, { "Arne", "Арне" }, { "Rolf", "Рольф" }, { "Sten", "Стен" }, { "Sigrid", "Сигрид" }, { "Astrid", "Астрид" }, { "Freydis", "Фрейдис" }, { "Ingrid", "Ингрид" }, { "Ylva", "Ильва" }, { "Solveig", "Сольвейг" }, { "Thyra", "Тира" }, { "Gudrun", "Гудрун" }, { "Helga", "Хельга" }, { "Ragnhild", "Рагнхильд" }, { "Liv", "Лив" }, { "Runa", "Руна" }, { "Grok", "Грок" }, { "Zarg", "Зарг" }, { "Muk", "Мук" }, { "Urzh", "Урж" }, { "Nagh", "Наг" }, { "Bolg", "Болг" }, { "Druz", "Друз" }, { "Skrag", "Скраг" }, { "Durin", "Дурин" }, { "Brokk", "Брокк" }, { "Sindri", "Синдри" }, { "Dvalin", "Двалин" }, { "Nori", "Нори" }, { "Regin", "Регин" }, { "Alviss", "Альвис" }, { "Thrain", "Траин" }, { "Hrrk", "Хррк" }, { "Gnarl", "Гнарл" }, { "Mossk", "Мосск" }, { "Thrum", "Трум" }, { "Krrn", "Кррн" }, { "Brak", "Брак" }, { "Hrolf the Drowned", "Хрольф Утопленник" }, { "Old Styr", "Старый Стюр" }, { "Agnar Bog-King", "Агнар, король болот" }, { "Thorkel Rot", "Торкель Гниль" }, { "Yrsa Pale", "Бледная Ирса" }
        };

        /// <summary>
        /// The language in use, as a position in Codes: 0 is English, 1 Russian, 2 and up the More
        /// tables. It starts at 0 and is set from Resolve. A value outside Codes makes every lookup
        /// throw IndexOutOfRangeException.
        /// </summary>
        public static int Lang;

        /// <summary>The code of the language in use, such as "pl" when Lang is 2.</summary>
        public static string Code => Codes[Lang];

        /// <summary>
        /// Turns the configured language into a position in Codes. "auto" follows the game's
        /// language through GameNames, and a game language the mod does not speak, or none at all
        /// (null), gives English. Any other value is looked up as a code, exactly and
        /// case-sensitively; a code not in Codes also gives English. Example: "auto" with "Polish"
        /// gives 2, "auto" with "Swedish" gives 0, and "ru" gives 1 whatever the game speaks.
        /// </summary>
        public static int Resolve(string configured, string gameLanguageName)
        {
            string code = configured;
            if (configured == "auto")
            {
                code = gameLanguageName != null && GameNames.TryGetValue(gameLanguageName, out var mapped) ? mapped : "en";
            }
            return Math.Max(0, Array.IndexOf(Codes, code));
        }

        /// <summary>
        /// The text for key in the current language. A More table is read first; a key it lacks,
        /// and every key when Lang is 0 or 1, is read from T: the Russian entry when Lang is 1,
        /// otherwise English. A key found nowhere comes back as the key itself, so a missing line
        /// shows its name rather than failing. With args the text goes through string.Format, so
        /// positional items such as {0} are filled; without them the text is returned as it is,
        /// named tokens included.
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            var table = More[Lang];
            if (table == null || !table.TryGetValue(key, out var text))
            {
                text = T.TryGetValue(key, out var pair) ? pair[Lang == 1 ? 1 : 0] : key;
            }
            return args.Length > 0 ? string.Format(text, args) : text;
        }

        /// <summary>
        /// True when Get would find the key in T or in the current language's More table, rather
        /// than hand back the key itself.
        /// </summary>
        public static bool Has(string key)
        {
            return T.ContainsKey(key) || (More[Lang] != null && More[Lang].ContainsKey(key));
        }

        /// <summary>
        /// One wording of a line that has variants: the bare key, then key1, key2 and so on, as
        /// long as Has finds them. n picks among them by its remainder, and a negative n counts
        /// the same way, so bark_hit, with three wordings, gives bark_hit2 for n = 5 and for n = -1.
        /// </summary>
        public static string Vary(string key, int n)
        {
            int count = 1;
            while (Has(key + count))
            {
                count++;
            }
            int i = (n % count + count) % count;
            return Get(i == 0 ? key : key + i);
        }

        /// <summary>
        /// A settlement or person name in the current language. In Russian a whole name is looked
        /// up in Ru, and otherwise the name is split into a prefix and a suffix that Ru both holds,
        /// trying the shortest prefix first: "Hrafnheim" gives "Храфнхейм". Other languages look
        /// up "n_" plus the whole name, or "n_" plus each half, in their More table and join the
        /// halves through n_order (plain joining when the table has none): in Polish "Mosshollow"
        /// gives "Kotlina Mchu". A name with no translation comes back unchanged.
        /// </summary>
        public static string Name(string name)
        {
            if (Lang == 1)
            {
                if (Ru.TryGetValue(name, out var whole))
                {
                    return whole;
                }
                for (int i = 1; i < name.Length; i++)
                {
                    if (Ru.TryGetValue(name.Substring(0, i), out var head) && Ru.TryGetValue(name.Substring(i), out var tail))
                    {
                        return head + tail;
                    }
                }
                return name;
            }
            var table = More[Lang];
            if (table == null)
            {
                return name;
            }
            if (table.TryGetValue("n_" + name, out var own))
            {
                return own;
            }
            for (int i = 1; i < name.Length; i++)
            {
                if (table.TryGetValue("n_" + name.Substring(0, i), out var head) && table.TryGetValue("n_" + name.Substring(i), out var tail))
                {
                    return string.Format(table.TryGetValue("n_order", out var order) ? order : "{0}{1}", head, tail);
                }
            }
            return name;
        }

        /// <summary>
        /// A faction's name in the current language, or "?" for no faction. Russian takes the
        /// culture's NameRu; other languages take "f_" plus the culture id from their More table,
        /// and English, or a table without the entry, keeps the faction's own Name.
        /// </summary>
        public static string FactionName(Faction f)
        {
            if (f == null)
            {
                return "?";
            }
            if (Lang == 1)
            {
                return Defs.Culture(f.CultureId).NameRu;
            }
            var table = More[Lang];
            return table != null && table.TryGetValue("f_" + f.CultureId, out var name) ? name : f.Name;
        }

        /// <summary>
        /// The chronicle line for an event, in the current language. The key is "ev_" plus the
        /// kind, with a suffix for five kinds: Incident and PlayerWar add "_" and Args[2] (such as
        /// "_bad1" or "_player"); CampaignOver adds "_" and the reason in Args[1] only when that
        /// key exists, so a reason such as "home" reads the plain line; OutpostFounded adds "_road"
        /// when Args[2] is "road"; BuildingWrecked adds "_p" when a player is blamed. The named
        /// tokens are then replaced, never formatted: {f} and {o} are the event's factions, {s}
        /// and {s2} its settlements, all through FactionName and Name, so they follow the
        /// language and a missing one reads "?". {p} is the blamed or acting player's name as the
        /// faction knows it. {b} is the building in Args[1], {t} the tier in Args[1], {n} the
        /// number in Args[2], {r0} and {r1} the resources in Args[2] and Args[3], and {r} the
        /// resource in Args[1], or in Args[2] for OutpostFounded. A token is read only when the
        /// line holds it, so an event whose Args are shorter never reaches past their end.
        /// </summary>
        public static string Describe(SimEvent e, WorldState w)
        {
            var a = e.Args;
            string key = "ev_" + e.Kind;
            switch (e.Kind)
            {
                case EventKind.Incident:
                case EventKind.PlayerWar:
                    key += "_" + a[2];
                    break;
                case EventKind.CampaignOver:
                    if (Has(key + "_" + a[1])) key += "_" + a[1];
                    break;
                case EventKind.OutpostFounded:
                    if (a[2] == "road") key += "_road";
                    break;
                case EventKind.BuildingWrecked:
                    if (e.PlayerId != 0) key += "_p";
                    break;
            }
            var f = w.GetFaction(e.FactionId);
            string text = Get(key);
            text = Fill(text, "{f}", () => FactionName(f));
            text = Fill(text, "{o}", () => FactionName(w.GetFaction(e.OtherFactionId)));
            text = Fill(text, "{s}", () => SettlementName(w, e.SettlementId));
            text = Fill(text, "{s2}", () => SettlementName(w, e.OtherSettlementId));
            text = Fill(text, "{p}", () => f != null && f.Players.TryGetValue(e.PlayerId, out var rel) ? rel.Name : "?");
            text = Fill(text, "{b}", () => Get("b_" + a[1]));
            text = Fill(text, "{t}", () => Get("tier_" + a[1]));
            text = Fill(text, "{n}", () => a[2]);
            text = Fill(text, "{r0}", () => Get("res_" + a[2]));
            text = Fill(text, "{r1}", () => Get("res_" + a[3]));
            return Fill(text, "{r}", () => Get("res_" + a[e.Kind == EventKind.OutpostFounded ? 2 : 1]));
        }

        /// <summary>Replaces token in text by value, which is worked out only when the token is there.</summary>
        static string Fill(string text, string token, Func<string> value)
        {
            return text.Contains(token) ? text.Replace(token, value()) : text;
        }

        /// <summary>The settlement's name in the current language, or "?" when the id is unknown.</summary>
        static string SettlementName(WorldState w, int id)
        {
            var s = w.GetSettlement(id);
            return s == null ? "?" : Name(s.Name);
        }

        /// <summary>
        /// The German, French, Spanish and Portuguese lines are not in this source. Each of these
        /// tables is therefore empty, so Get reads English for every key in those languages and
        /// Name and FactionName leave names as they are.
        /// </summary>
        private static Dictionary<string, string> Table_de() => new Dictionary<string, string>();

        /// <summary>Empty, as Table_de: French reads English.</summary>
        private static Dictionary<string, string> Table_fr() => new Dictionary<string, string>();

        /// <summary>Empty, as Table_de: Spanish reads English.</summary>
        private static Dictionary<string, string> Table_es() => new Dictionary<string, string>();

        /// <summary>Empty, as Table_de: Portuguese reads English.</summary>
        private static Dictionary<string, string> Table_pt() => new Dictionary<string, string>();
    }
}
