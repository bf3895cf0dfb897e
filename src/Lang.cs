/*
 * Translates the mod's own English labels into the configured display language. The table is built
 * once from the pipe-separated rows into a case-insensitive map keyed on the English text, and
 * each row holds one column per entry in Names. T asks Column for the current language's index,
 * then returns that column of the matching row. Column reads the setting on every call but
 * searches Names again only when the setting's text changes. An unknown language name, a missing
 * row or any exception gives back the English input.
 */
using System;
using System.Collections.Generic;

namespace LobbyWarden
{
    /// Translates Lobby Warden's own menu and message labels, picking a display
    /// language from the "Language" setting. Keyed on the English text, so every
    /// existing call site keeps working unchanged; a missing translation simply
    /// falls back to English.
    internal static class Lang
    {
        // Column order in the table below. The setting stores the name, and its
        // index here is the translation column every row shares. Reordering a
        // name here silently shifts every translation by one, so add new
        // languages at the END.
        internal static readonly string[] Names = { "English", "Nederlands", "Deutsch", "Francais", "Espanol", "Русский", "Polski", "Български" };

        /// <summary>
        /// Translation column for the language named in _cachedFor. Column 0 is English itself,
        /// because each row starts with its English key.
        /// </summary>
        private static int _col;

        /// <summary>
        /// Turns each row into an array of parts and keys it on the first part. p[0] is the English
        /// text, so p[col] lines up with Names[col].
        /// </summary>
        private static Dictionary<string, string[]> Build()
        {
            // Case-insensitive, so T("home") finds the "Home" row. Rows are stored with the
            // indexer rather than Add, so if two rows share an English key the later one replaces
            // the earlier one instead of throwing.
            var d = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string row in Rows)
            {
                string[] p = row.Split('|');
                // A row is kept only if it splits into one part per name in Names. A stray '|' inside a
                // translation, or a missing column, drops the whole row, and that label stays
                // English in every language. Adding a language means adding a name at the end of
                // Names and adding a column to every row.
                if (p.Length == Names.Length) d[p[0]] = p; // en|nl|de|fr|es|ru|pl|bg
            }
            // This single map serves every lookup for the life of the process. It is never rebuilt
            // when the language changes; only the column does.
            return d;
        }

        /// <summary>
        /// A null Language entry counts as English. Array.IndexOf gives -1 for a name not in Names,
        /// and Math.Max turns that into 0. For example, "Deutsch" gives 2, and "Klingon" gives -1,
        /// then 0, so labels stay English.
        /// </summary>
        private static int Column()
        {
            string want = Cfg.Language != null ? Cfg.Language.Value : "English";
            // The comparison is an exact ordinal string match. Because _cachedFor starts as "",
            // the first call always computes the index, even for "English".
            if (want != _cachedFor) { _cachedFor = want; _col = Math.Max(0, Array.IndexOf(Names, want)); }
            return _col;
        }

        /// <summary>
        /// Returns the translation for the configured language, or the argument unchanged when
        /// nothing applies.
        /// </summary>
        internal static string T(string en)
        {
            try
            {
                // Null or empty input comes back as it was passed, without reading the setting.
                if (string.IsNullOrEmpty(en)) return en;
                int col = Column();
                // English needs no lookup, because column 0 is the key itself.
                if (col == 0) return en;
                string[] row;
                // The lookup key is trimmed, but the fallback returns the original untrimmed text.
                // A hit returns the stored translation, so " Home " under Deutsch gives "Start"
                // with no surrounding spaces.
                return _map.TryGetValue(en.Trim(), out row) ? row[col] : en;
            }
            catch { return en; }
        }

        // en|nl|de|fr|es|ru|pl|bg
        private static readonly string[] Rows = {
            "Home|Start|Start|Accueil|Inicio|Главная|Start|Начало",
            "Me|Ik|Ich|Moi|Yo|Я|Ja|Аз",
            "Players|Spelers|Spieler|Joueurs|Jugadores|Игроки|Gracze|Играчи",
            "Round|Ronde|Runde|Manche|Ronda|Раунд|Runda|Рунд",
            "Valuables|Waardevolle spullen|Wertsachen|Objets de valeur|Objetos de valor|Ценности|Kosztowności|Ценности",
            "Spawn|Spawnen|Spawnen|Apparition|Aparecer|Создать|Przywołaj|Създай",
            "Team upgrades|Gedeelde upgrades|Geteilte Upgrades|Ameliorations partagees|Mejoras compartidas|Общие улучшения|Wspólne ulepszenia|Общи ъпгрейди",
            "Cart options|Kar-opties|Wagen-Optionen|Options du chariot|Opciones del carro|Настройки тележки|Opcje wózka|Опции за количката",
            "Rules|Regels|Regeln|Regles|Reglas|Правила|Zasady|Правила",
            "Settings|Instellingen|Einstellungen|Parametres|Ajustes|Настройки|Ustawienia|Настройки",
            "Mod profiles|Mod-profielen|Mod-Profile|Profils de mod|Perfiles de mod|Профили модов|Profile modów|Профили на модове",
            "Guest|Gast|Gast|Invite|Invitado|Гость|Gość|Гост",

            "Heal|Genezen|Heilen|Soigner|Curar|Лечить|Ulecz|Лекувай",
            "Revive|Doen herleven|Wiederbeleben|Ranimer|Revivir|Воскресить|Wskrześ|Съживи",

            "Kill|Doden|Toten|Tuer|Matar|Убить|Zabij|Убий",
            "Kick|Kicken|Kicken|Expulser|Expulsar|Выгнать|Wyrzuć|Изгони",
            "Ban|Bannen|Bannen|Bannir|Banear|Забанить|Zbanuj|Банни",
            "Yes|Ja|Ja|Oui|Si|Да|Tak|Да",
            "No|Nee|Nein|Non|No|Нет|Nie|Не",
            "Cancel|Annuleren|Abbrechen|Annuler|Cancelar|Отмена|Anuluj|Отказ",
            "Everyone|Iedereen|Alle|Tout le monde|Todos|Все|Wszyscy|Всички",
            "Crown|Kroon|Krone|Couronne|Corona|Корона|Korona|Корона",
            "Tick all|Alles aanvinken|Alle markieren|Tout cocher|Marcar todo|Выбрать все|Zaznacz wszystko|Избери всички",
            "Untick all|Alles uitvinken|Alle abwaehlen|Tout decocher|Desmarcar todo|Снять все|Odznacz wszystko|Премахни всички",
            "Only ticked|Alleen aangevinkt|Nur markierte|Seulement coches|Solo marcados|Только отмеченные|Tylko zaznaczone|Само избраните",
            "Bring|Halen|Holen|Amener|Traer|Привести|Przyprowadź|Доведи",
            "Despawn|Wegsturen|Entfernen|Faire disparaitre|Despawnear|Убрать|Usuń z mapy|Премахни",
            "Remove|Verwijderen|Loeschen|Supprimer|Quitar|Удалить|Usuń|Изтрий",

            "Search options|Opties zoeken|Optionen suchen|Chercher|Buscar opciones|Поиск опций|Szukaj opcji|Търси опции",
            "Nothing found|Niets gevonden|Nichts gefunden|Rien trouve|Nada encontrado|Ничего не найдено|Nic nie znaleziono|Нищо не е намерено",

            "Wipe out all monsters|Alle monsters doden|Alle Monster toeten|Tuer tous les monstres|Matar a todos los monstruos|Убить всех монстров|Zabij wszystkie potwory|Убий всички чудовища",
            "Refresh director timers|Director-cooldowns resetten|Director-Abklingzeiten zuruecksetzen|Reinitialiser le directeur|Reiniciar enfriamientos|Сбросить паузы директора|Zresetuj czasy odnowienia reżysera|Нулирай паузите на директора",

            "Monster director|Monster-director|Monster-Direktor|Directeur des monstres|Director de monstruos|Директор монстров|Reżyser potworów|Директор на чудовищата",
            "Repeat kill|Dood-lus|Todes-Schleife|Boucle de mort|Bucle de muerte|Цикл убийства|Pętla zabijania|Цикъл на убиване",
            "Cart can't hit|Kar kan niet raken|Wagen trifft nicht|Chariot ne touche pas|El carro no golpea|Тележка не бьёт|Wózek nie uderza|Количката не удря",
            "No tumbling|Niet omvallen|Nicht umfallen|Pas de chute|Sin caerse|Без падений|Bez przewracania|Без падане",
            "Enemies ignore|Vijanden negeren|Gegner ignorieren|Ennemis ignorent|Enemigos ignoran|Враги игнорируют|Wrogowie ignorują|Враговете игнорират",
            "Go to them|Ga naar hem|Zu ihm|Aller vers lui|Ir con el|Идти к нему|Idź do niego|Иди при него",

            "Truck|Truck|Truck|Camion|Camion|Грузовик|Ciężarówka|Камион",
            "Extraction|Extractie|Extraktion|Extraction|Extraccion|Эвакуация|Ekstrakcja|Екстракция",



            "Default look|Standaard uiterlijk|Standardaussehen|Apparence par defaut|Aspecto por defecto|Обычный вид|Domyślny wygląd|Стандартен вид",
            "Strong colours|Sterke kleuren|Kraeftige Farben|Couleurs vives|Colores fuertes|Яркие цвета|Intensywne kolory|Наситени цветове",

            "Theme|Thema|Design|Theme|Tema|Тема|Motyw|Тема",
            "Language|Taal|Sprache|Langue|Idioma|Язык|Język|Език",
            "Menu|Menu|Menue|Menu|Menu|Меню|Menu|Меню",
            "Mods|Mods|Mods|Mods|Mods|Моды|Mody|Модове",
            "Every setting|Alle instellingen|Alle Einstellungen|Tous les parametres|Todos los ajustes|Все настройки|Wszystkie ustawienia|Всички настройки",
            "Banned players|Verbannen spelers|Gebannte Spieler|Joueurs bannis|Jugadores baneados|Забаненные игроки|Zbanowani gracze|Баннати играчи",
            "Actions|Acties|Aktionen|Actions|Acciones|Действия|Akcje|Действия",
            "Clear all|Alles wissen|Alles loeschen|Tout effacer|Borrar todo|Очистить всё|Wyczyść wszystko|Изчисти всичко",
            "Forever|Voor altijd|Fuer immer|Pour toujours|Para siempre|Навсегда|Na zawsze|Завинаги",

            // Cart tab extras (chips, badges, menu)
            "Cart bank|Kar-opslag|Wagen-Lager|Stockage du chariot|Almacen del carro|Хранилище тележки|Magazyn wózka|Хранилище на количката",
            "Cart crush|Kar-verpletteren|Wagen-Zerquetschen|Ecrasement du chariot|Aplastar con carro|Давка тележкой|Miażdżenie wózkiem|Смачкване с количка",
            "Protection|Bescherming|Schutz|Protection|Proteccion|Защита|Ochrona|Защита",
            "Hauler caps|Hauler-aanpassingen|Hauler-Anpassungen|Reglages du Hauler|Ajustes del Hauler|Настройки Hauler|Ustawienia Haulera|Настройки на Hauler",
            "Cart runner|Kar-runner|Wagen-Runner|Chariot runner|Carrito runner|Раннер тележки|Runner wózka|Ранър на количката",
            // Team upgrades tab extras (upgrade detail)
            "Give upgrades|Upgrades geven|Upgrades geben|Donner des ameliorations|Dar mejoras|Выдать улучшения|Daj ulepszenia|Дай ъпгрейди",
            "Hide details|Details verbergen|Details ausblenden|Masquer|Ocultar|Скрыть детали|Ukryj szczegóły|Скрий детайлите",
            "Show details|Details tonen|Details zeigen|Afficher|Mostrar|Показать детали|Pokaż szczegóły|Покажи детайлите"
        };

        /// <summary>
        /// Static initializers run in textual order, so Rows already holds its array when Build
        /// runs here. Moving this field above Rows would make Build iterate a null array inside the
        /// type initializer.
        /// </summary>
        private static readonly Dictionary<string, string[]> _map = Build();
        /// <summary>
        /// The empty start value guarantees that the first Column call never matches and so fills
        /// _col.
        /// </summary>
        private static string _cachedFor = "";
    }
}
