/*
 * Fills the language tables of Tr in its static constructor. Two parallel arrays name the tongues,
 * one in each tongue's own words and one in English. Then one word array per tongue is built, all
 * laid out like English: five blocks, with the constant Mark closing each of the first four. Last,
 * Tables is created with one slot per tongue. Every array is kept positional, so a word's meaning
 * comes only from its index within its block. Because of that, adding, removing or moving a label
 * has to happen at the same place in every list.
 */
namespace AllInOneHost.Ui
{
    /// <summary>
    /// The tongues' names and their word lists. The lists are laid against English block by block
    /// (see Pack); a tongue whose list is not written yet reads in English. Every list has the same
    /// blocks in the same order, each line the same number of words as English's: tabs § sub-tabs §
    /// header § Me page § Home page. "=" is a line with no translation yet.
    /// </summary>
    internal static partial class Tr
    {
        /// <summary>
        /// Runs once, before Tr is first used. Any static field initializer of Tr, in whichever
        /// part it sits, has already run when this body starts. Within the body, the word lists can
        /// be assigned in any order. Tables alone depends on order, because it reads
        /// Languages.Length.
        /// </summary>
        static Tr()
        {
            // Each tongue's name in its own script. The same index in InEnglish names the same
            // tongue, and the word lists below follow this order. Adding a tongue means appending
            // here and in InEnglish at the same position, and writing its list.
            Languages = new[] { "English", "Nederlands", "Deutsch", "Français", "Español", "Русский", "Polski", "Български", "Монгол", "Afrikaans", "Italiano" };
            // Must stay the same length as Languages, index for index. With eleven names in each,
            // index 8 is Монгол here and Mongolian there.
            InEnglish = new[] { "English", "Dutch", "German", "French", "Spanish", "Russian", "Polish", "Bulgarian", "Mongolian", "Afrikaans", "Italian" };

            // The reference list. Its counts set the layout for every other tongue. There are 9
            // tabs and 13 sub-tabs (split 5, 5 and 3 over its lines), then 3 header words, 51
            // Me-page words and 32 Home-page words. Mark follows each of the first four blocks,
            // and the Home block ends the array without one. That makes 112 entries in all. A
            // label added here needs a matching entry, or "=", at the same place in every other
            // list. Otherwise each later word in that block stands opposite the wrong English one.
            English = new[] {
                "Me", "Home", "Players", "Spawn", "Level", "Valuables", "Carts", "Lobby", "Settings", Mark,
                "Run", "Extraction", "Enemies", "Map", "Shop/Truck",
                "Overview", "Sharing Upgrades", "Rules / Auto Revive", "Carry Player On Back", "Mod List",
                "Interface", "Mods", "All Settings", Mark,
                "Search", "Nothing found.", "Language", Mark,
                "Powers", "God Mode", "Infinite Energy", "No Aggro Enemies", "No Overcharge", "No Knockdown", "One-Shot Enemies", "Fly",
                "Noclip", "Infinite Battery (Mine)", "Heal", "Revive", "Teleport To Truck", "Teleport To Extraction",
                "Personal Upgrades Cap", "Enabled", "Max Level", "Per upgrade", "Inventory", "Extra Slots", "Keep Inventory",
                "Slot Viewer", "Open Slot Viewer", "Close Slot Viewer", "Appearance", "Eye Color", "Eye Cycle", "Tumble Wings",
                "Wings Pink", "Wings Blue", "All Upgrades", "Add", "Reset", "Third Person", "Distance", "Height", "Offset",
                "Noise Suppression", "Strength", "Natural Voice", "Mic Test", "Cosmetic Tokens", "Claim All", "Multi-Select",
                "Whole Stack", "Add / Remove", "Remove", "FPS Overlay", "Performance Overlay", "Size", "Reset Position", Mark,
                "Level Select", "Quick Actions", "Heal All", "Revive All", "Teleport All To Me", "Teleport All To Truck", "Teleport All To Extraction",
                "Teleport Enemies To Me", "Kill All Enemies", "Break All Doors", "Launch Next Level", "Open Next Extraction", "Reload Level",
                "Complete Extraction", "Cancel", "World", "Indestructible Valuables", "Enemy Orbs Unbreakable", "Infinite Cart Storage",
                "Cart Crush On Impact", "Leaver Loot To Truck", "Auto Revive", "Late Join", "Lock Lobby", "Max Players", "Charging Station",
                "Infinite Charge", "Infinite Battery", "Station Heals", "Heal Rate", "Heal Range", "Auto Recharge",
            };

            // Dutch, complete in every slot. Several entries equal the English word, such as
            // Level, Lobby, Interface, Mods and Noclip. These are finished translations that
            // happen to match, not gaps, so they are written out rather than left as "=". A long
            // phrase like "Toevoegen / Verwijderen" still fills exactly one slot, since only the
            // commas between literals count. Checked line by line, its counts match English: 10,
            // 5, 5, 5, 3 plus Mark, 3 plus Mark, and so on down to the last line's 6.
            Dutch = new[] {
                "Ik", "Start", "Spelers", "Spawnen", "Level", "Kostbaarheden", "Karren", "Lobby", "Instellingen", Mark,
                "Ronde", "Extractie", "Vijanden", "Kaart", "Winkel/Truck",
                "Overzicht", "Upgrades delen", "Regels / Auto-reanimatie", "Speler op rug dragen", "Modlijst",
                "Interface", "Mods", "Alle instellingen", Mark,
                "Zoeken", "Niets gevonden.", "Taal", Mark,
                "Krachten", "Godmodus", "Oneindige energie", "Geen aggro van vijanden", "Geen overbelasting", "Niet omvallen", "Vijanden in één klap", "Vliegen",
                "Noclip", "Oneindige batterij (mijn)", "Genezen", "Reanimeren", "Naar truck teleporteren", "Naar extractie teleporteren",
                "Persoonlijk upgradelimiet", "Aan", "Max. level", "Per upgrade", "Inventaris", "Extra slots", "Inventaris behouden",
                "Slotweergave", "Slotweergave openen", "Slotweergave sluiten", "Uiterlijk", "Oogkleur", "Oogwissel", "Tuimelvleugels",
                "Vleugels roze", "Vleugels blauw", "Alle upgrades", "Toevoegen", "Resetten", "Derde persoon", "Afstand", "Hoogte", "Verschuiving",
                "Ruisonderdrukking", "Sterkte", "Natuurlijke stem", "Microfoontest", "Cosmetische tokens", "Alles claimen", "Meervoudige selectie",
                "Hele stapel", "Toevoegen / Verwijderen", "Verwijderen", "FPS-overlay", "Prestatie-overlay", "Grootte", "Positie resetten", Mark,
                "Levelkeuze", "Snelle acties", "Iedereen genezen", "Iedereen reanimeren", "Iedereen naar mij", "Iedereen naar truck", "Iedereen naar extractie",
                "Vijanden naar mij", "Alle vijanden doden", "Alle deuren breken", "Volgend level starten", "Volgende extractie openen", "Level herladen",
                "Extractie voltooien", "Annuleren", "Wereld", "Onbreekbare kostbaarheden", "Onbreekbare vijandbollen", "Oneindige karopslag",
                "Kar verplettert bij botsing", "Buit van vertrekkers naar truck", "Auto-reanimatie", "Later meedoen", "Lobby vergrendelen", "Max. spelers", "Laadstation",
                "Oneindige lading", "Oneindige batterij", "Station geneest", "Geneessnelheid", "Geneesbereik", "Automatisch opladen",
            };

            // German, complete. Long compounds like "Rauschunterdrückung" and phrases like "Wagen
            // zermalmt bei Aufprall" are each one literal, so their length never changes the
            // layout. After an edit, count the literals on a line against the English line at the
            // same height. For example, the header block must stay at "Suchen", "Nichts
            // gefunden.", "Sprache" and then Mark, and the Me page must still end on "Position
            // zurücksetzen" followed by Mark.
            German = new[] {
                "Ich", "Start", "Spieler", "Spawnen", "Level", "Wertsachen", "Wagen", "Lobby", "Einstellungen", Mark,
                "Runde", "Extraktion", "Gegner", "Karte", "Laden/Truck",
                "Übersicht", "Upgrades teilen", "Regeln / Auto-Wiederbelebung", "Spieler huckepack", "Mod-Liste",
                "Oberfläche", "Mods", "Alle Einstellungen", Mark,
                "Suchen", "Nichts gefunden.", "Sprache", Mark,
                "Kräfte", "Gottmodus", "Unendliche Energie", "Kein Gegner-Aggro", "Keine Überladung", "Kein Umwerfen", "Gegner mit einem Schlag", "Fliegen",
                "Noclip", "Unendliche Batterie (meine)", "Heilen", "Wiederbeleben", "Zum Truck teleportieren", "Zur Extraktion teleportieren",
                "Persönliches Upgrade-Limit", "Aktiviert", "Max. Level", "Pro Upgrade", "Inventar", "Extra-Slots", "Inventar behalten",
                "Slot-Anzeige", "Slot-Anzeige öffnen", "Slot-Anzeige schließen", "Aussehen", "Augenfarbe", "Augenwechsel", "Taumel-Flügel",
                "Flügel pink", "Flügel blau", "Alle Upgrades", "Hinzufügen", "Zurücksetzen", "Dritte Person", "Abstand", "Höhe", "Versatz",
                "Rauschunterdrückung", "Stärke", "Natürliche Stimme", "Mikrofontest", "Kosmetik-Marken", "Alle einlösen", "Mehrfachauswahl",
                "Ganzer Stapel", "Hinzufügen / Entfernen", "Entfernen", "FPS-Anzeige", "Leistungsanzeige", "Größe", "Position zurücksetzen", Mark,
                "Levelauswahl", "Schnellaktionen", "Alle heilen", "Alle wiederbeleben", "Alle zu mir teleportieren", "Alle zum Truck teleportieren", "Alle zur Extraktion teleportieren",
                "Gegner zu mir teleportieren", "Alle Gegner töten", "Alle Türen zerstören", "Nächstes Level starten", "Nächste Extraktion öffnen", "Level neu laden",
                "Extraktion abschließen", "Abbrechen", "Welt", "Unzerstörbare Wertsachen", "Unzerbrechliche Gegner-Orbs", "Unendlicher Wagenspeicher",
                "Wagen zermalmt bei Aufprall", "Beute von Verlassenen zum Truck", "Auto-Wiederbelebung", "Später beitreten", "Lobby sperren", "Max. Spieler", "Ladestation",
                "Unendliche Ladung", "Unendliche Batterie", "Station heilt", "Heilrate", "Heilreichweite", "Automatisch aufladen",
            };

            // French, complete. Apostrophes, as in "Téléporter à l'extraction", sit inside
            // ordinary double-quoted literals and need no escaping. Only a double quote or a
            // backslash inside a word would. Accented letters are written straight into the
            // source, so the file has to stay in an encoding that keeps them. The Home block is
            // last and ends on "Recharge auto" with no Mark after it.
            French = new[] {
                "Moi", "Accueil", "Joueurs", "Apparition", "Niveau", "Objets de valeur", "Chariots", "Salon", "Paramètres", Mark,
                "Partie", "Extraction", "Ennemis", "Carte", "Boutique/Camion",
                "Aperçu", "Partage des améliorations", "Règles / Réanimation auto", "Porter un joueur sur le dos", "Liste des mods",
                "Interface", "Mods", "Tous les paramètres", Mark,
                "Rechercher", "Rien trouvé.", "Langue", Mark,
                "Pouvoirs", "Mode dieu", "Énergie infinie", "Ennemis non agressifs", "Pas de surcharge", "Pas de renversement", "Ennemis en un coup", "Voler",
                "Noclip", "Batterie infinie (moi)", "Soigner", "Réanimer", "Téléporter au camion", "Téléporter à l'extraction",
                "Limite d'améliorations perso", "Activé", "Niveau max", "Par amélioration", "Inventaire", "Emplacements en plus", "Garder l'inventaire",
                "Vue des emplacements", "Ouvrir la vue des emplacements", "Fermer la vue des emplacements", "Apparence", "Couleur des yeux", "Cycle des yeux", "Ailes de culbute",
                "Ailes roses", "Ailes bleues", "Toutes les améliorations", "Ajouter", "Réinitialiser", "Troisième personne", "Distance", "Hauteur", "Décalage",
                "Suppression du bruit", "Force", "Voix naturelle", "Test du micro", "Jetons cosmétiques", "Tout réclamer", "Sélection multiple",
                "Pile entière", "Ajouter / Retirer", "Retirer", "Affichage FPS", "Affichage des performances", "Taille", "Réinitialiser la position", Mark,
                "Choix du niveau", "Actions rapides", "Soigner tous", "Réanimer tous", "Téléporter tous vers moi", "Téléporter tous au camion", "Téléporter tous à l'extraction",
                "Téléporter les ennemis vers moi", "Tuer tous les ennemis", "Casser toutes les portes", "Lancer le niveau suivant", "Ouvrir l'extraction suivante", "Recharger le niveau",
                "Terminer l'extraction", "Annuler", "Monde", "Objets de valeur indestructibles", "Orbes ennemis incassables", "Stockage de chariot infini",
                "Chariot écrase à l'impact", "Butin des partants au camion", "Réanimation auto", "Rejoindre en cours", "Verrouiller le salon", "Joueurs max", "Station de recharge",
                "Charge infinie", "Batterie infinie", "La station soigne", "Vitesse de soin", "Portée de soin", "Recharge auto",
            };

            // Spanish, complete. Near-twins in English keep separate slots, and each slot is
            // translated by its position. For example, "Infinite Battery (Mine)" on the Me page
            // becomes "Batería infinita (mía)", while the Home page's "Infinite Battery" becomes
            // "Batería infinita". Likewise "Reset" and "Reset Position" become "Restablecer" and
            // "Restablecer posición". Merging two such entries would drop one slot and shift the
            // rest of that block.
            Spanish = new[] {
                "Yo", "Inicio", "Jugadores", "Aparecer", "Nivel", "Objetos de valor", "Carritos", "Sala", "Ajustes", Mark,
                "Partida", "Extracción", "Enemigos", "Mapa", "Tienda/Camión",
                "Resumen", "Compartir mejoras", "Reglas / Reanimar auto", "Cargar jugador a la espalda", "Lista de mods",
                "Interfaz", "Mods", "Todos los ajustes", Mark,
                "Buscar", "Nada encontrado.", "Idioma", Mark,
                "Poderes", "Modo dios", "Energía infinita", "Enemigos sin agresión", "Sin sobrecarga", "Sin derribo", "Enemigos de un golpe", "Volar",
                "Noclip", "Batería infinita (mía)", "Curar", "Reanimar", "Teletransportar al camión", "Teletransportar a la extracción",
                "Límite personal de mejoras", "Activado", "Nivel máximo", "Por mejora", "Inventario", "Ranuras extra", "Mantener inventario",
                "Visor de ranuras", "Abrir visor de ranuras", "Cerrar visor de ranuras", "Apariencia", "Color de ojos", "Ciclo de ojos", "Alas de voltereta",
                "Alas rosas", "Alas azules", "Todas las mejoras", "Añadir", "Restablecer", "Tercera persona", "Distancia", "Altura", "Desplazamiento",
                "Supresión de ruido", "Intensidad", "Voz natural", "Prueba de micro", "Fichas cosméticas", "Reclamar todo", "Selección múltiple",
                "Pila entera", "Añadir / Quitar", "Quitar", "Indicador de FPS", "Indicador de rendimiento", "Tamaño", "Restablecer posición", Mark,
                "Selección de nivel", "Acciones rápidas", "Curar a todos", "Reanimar a todos", "Todos hacia mí", "Todos al camión", "Todos a la extracción",
                "Enemigos hacia mí", "Matar a todos los enemigos", "Romper todas las puertas", "Iniciar siguiente nivel", "Abrir siguiente extracción", "Recargar nivel",
                "Completar extracción", "Cancelar", "Mundo", "Objetos de valor indestructibles", "Orbes enemigos irrompibles", "Almacén de carrito infinito",
                "Carrito aplasta al chocar", "Botín de quien sale al camión", "Reanimar auto", "Unirse tarde", "Bloquear sala", "Jugadores máx.", "Estación de carga",
                "Carga infinita", "Batería infinita", "La estación cura", "Ritmo de curación", "Alcance de curación", "Recarga automática",
            };

            // Russian, complete, in Cyrillic. "Noclip" stays in Latin letters, as in every list.
            // Abbreviated forms such as "Запустить след. уровень" and "Макс. игроков" are still
            // single entries. The sub-tab block reads "Забег" to "Все настройки", 13 entries,
            // before its Mark, just like English.
            Russian = new[] {
                "Я", "Главная", "Игроки", "Спавн", "Уровень", "Ценности", "Тележки", "Лобби", "Настройки", Mark,
                "Забег", "Эвакуация", "Враги", "Карта", "Магазин/Грузовик",
                "Обзор", "Общие улучшения", "Правила / Автовоскрешение", "Нести игрока на спине", "Список модов",
                "Интерфейс", "Моды", "Все настройки", Mark,
                "Поиск", "Ничего не найдено.", "Язык", Mark,
                "Способности", "Режим бога", "Бесконечная энергия", "Враги не агрятся", "Без перегрузки", "Без сбивания с ног", "Враги с одного удара", "Полёт",
                "Noclip", "Бесконечная батарея (моя)", "Лечить", "Воскресить", "Телепорт к грузовику", "Телепорт к эвакуации",
                "Личный лимит улучшений", "Включено", "Макс. уровень", "По улучшению", "Инвентарь", "Доп. слоты", "Сохранять инвентарь",
                "Просмотр слотов", "Открыть просмотр слотов", "Закрыть просмотр слотов", "Внешность", "Цвет глаз", "Смена цвета глаз", "Крылья кувырка",
                "Крылья розовые", "Крылья синие", "Все улучшения", "Добавить", "Сбросить", "Вид от третьего лица", "Расстояние", "Высота", "Смещение",
                "Шумоподавление", "Сила", "Естественный голос", "Проверка микрофона", "Косметические жетоны", "Забрать все", "Множественный выбор",
                "Вся стопка", "Добавить / Убрать", "Убрать", "Оверлей FPS", "Оверлей производительности", "Размер", "Сбросить позицию", Mark,
                "Выбор уровня", "Быстрые действия", "Вылечить всех", "Воскресить всех", "Всех ко мне", "Всех к грузовику", "Всех к эвакуации",
                "Врагов ко мне", "Убить всех врагов", "Сломать все двери", "Запустить след. уровень", "Открыть след. эвакуацию", "Перезагрузить уровень",
                "Завершить эвакуацию", "Отмена", "Мир", "Неразрушимые ценности", "Неразрушимые сферы врагов", "Бесконечное хранилище тележки",
                "Тележка давит при ударе", "Добыча ушедших в грузовик", "Автовоскрешение", "Поздний вход", "Закрыть лобби", "Макс. игроков", "Зарядная станция",
                "Бесконечный заряд", "Бесконечная батарея", "Станция лечит", "Скорость лечения", "Радиус лечения", "Автозарядка",
            };

            // Polish, complete. Its Me-page lines hold 8, 6, 7, 7, 9, 7 and 7 entries, the same as
            // English, for a block of 51 before Mark. That block runs from "Moce" to "Resetuj
            // pozycję". Polish diacritics are written directly in the literals, like the other
            // non-ASCII lists.
            Polish = new[] {
                "Ja", "Start", "Gracze", "Spawn", "Poziom", "Kosztowności", "Wózki", "Lobby", "Ustawienia", Mark,
                "Runda", "Ewakuacja", "Wrogowie", "Mapa", "Sklep/Ciężarówka",
                "Przegląd", "Dzielenie ulepszeń", "Zasady / Auto-wskrzeszanie", "Nieś gracza na plecach", "Lista modów",
                "Interfejs", "Mody", "Wszystkie ustawienia", Mark,
                "Szukaj", "Nic nie znaleziono.", "Język", Mark,
                "Moce", "Tryb boga", "Nieskończona energia", "Wrogowie bez agresji", "Bez przeciążenia", "Bez przewracania", "Wrogowie na jeden cios", "Latanie",
                "Noclip", "Nieskończona bateria (moja)", "Ulecz", "Wskrześ", "Teleport do ciężarówki", "Teleport do ewakuacji",
                "Osobisty limit ulepszeń", "Włączone", "Maks. poziom", "Na ulepszenie", "Ekwipunek", "Dodatkowe sloty", "Zachowaj ekwipunek",
                "Podgląd slotów", "Otwórz podgląd slotów", "Zamknij podgląd slotów", "Wygląd", "Kolor oczu", "Cykl oczu", "Skrzydła przewrotu",
                "Skrzydła różowe", "Skrzydła niebieskie", "Wszystkie ulepszenia", "Dodaj", "Resetuj", "Trzecia osoba", "Odległość", "Wysokość", "Przesunięcie",
                "Tłumienie szumów", "Siła", "Naturalny głos", "Test mikrofonu", "Żetony kosmetyczne", "Odbierz wszystko", "Wielokrotny wybór",
                "Cały stos", "Dodaj / Usuń", "Usuń", "Nakładka FPS", "Nakładka wydajności", "Rozmiar", "Resetuj pozycję", Mark,
                "Wybór poziomu", "Szybkie akcje", "Ulecz wszystkich", "Wskrześ wszystkich", "Wszyscy do mnie", "Wszyscy do ciężarówki", "Wszyscy do ewakuacji",
                "Wrogowie do mnie", "Zabij wszystkich wrogów", "Zniszcz wszystkie drzwi", "Uruchom następny poziom", "Otwórz następną ewakuację", "Wczytaj poziom ponownie",
                "Zakończ ewakuację", "Anuluj", "Świat", "Niezniszczalne kosztowności", "Niezniszczalne kule wrogów", "Nieskończony schowek wózka",
                "Wózek miażdży przy uderzeniu", "Łup odchodzących do ciężarówki", "Auto-wskrzeszanie", "Późne dołączanie", "Zablokuj lobby", "Maks. graczy", "Stacja ładowania",
                "Nieskończone ładowanie", "Nieskończona bateria", "Stacja leczy", "Tempo leczenia", "Zasięg leczenia", "Auto-ładowanie",
            };

            // Bulgarian, complete, in Cyrillic. Some labels are shorter than the English ones but
            // still take one slot each. For example, "Open Slot Viewer" becomes "Отвори прегледа"
            // and "Close Slot Viewer" becomes "Затвори прегледа", so the shorter text does not
            // change the count of 51 on the Me page. Its lines match English entry for entry, from
            // "Аз" to "Автозареждане".
            Bulgarian = new[] {
                "Аз", "Начало", "Играчи", "Появяване", "Ниво", "Ценности", "Колички", "Лоби", "Настройки", Mark,
                "Игра", "Евакуация", "Врагове", "Карта", "Магазин/Камион",
                "Преглед", "Споделяне на подобрения", "Правила / Автосъживяване", "Носене на играч на гръб", "Списък с модове",
                "Интерфейс", "Модове", "Всички настройки", Mark,
                "Търсене", "Нищо не е намерено.", "Език", Mark,
                "Сили", "Режим бог", "Безкрайна енергия", "Врагове без агресия", "Без претоварване", "Без събаряне", "Врагове с един удар", "Летене",
                "Noclip", "Безкрайна батерия (моя)", "Излекувай", "Съживи", "Телепорт до камиона", "Телепорт до евакуацията",
                "Личен лимит на подобрения", "Включено", "Макс. ниво", "За подобрение", "Инвентар", "Допълнителни слотове", "Запази инвентара",
                "Преглед на слотове", "Отвори прегледа", "Затвори прегледа", "Външност", "Цвят на очите", "Смяна на очите", "Крила при търкаляне",
                "Розови крила", "Сини крила", "Всички подобрения", "Добави", "Нулирай", "Трето лице", "Разстояние", "Височина", "Отместване",
                "Потискане на шума", "Сила", "Естествен глас", "Тест на микрофона", "Козметични жетони", "Вземи всички", "Множествен избор",
                "Цял куп", "Добави / Премахни", "Премахни", "FPS панел", "Панел за производителност", "Размер", "Нулирай позицията", Mark,
                "Избор на ниво", "Бързи действия", "Излекувай всички", "Съживи всички", "Всички при мен", "Всички до камиона", "Всички до евакуацията",
                "Врагове при мен", "Убий всички врагове", "Счупи всички врати", "Започни следващото ниво", "Отвори следващата евакуация", "Презареди нивото",
                "Завърши евакуацията", "Отказ", "Свят", "Неразрушими ценности", "Нечупливи вражески сфери", "Безкрайно място в количката",
                "Количката смазва при удар", "Плячка на напуснали в камиона", "Автосъживяване", "Късно влизане", "Заключи лобито", "Макс. играчи", "Зарядна станция",
                "Безкраен заряд", "Безкрайна батерия", "Станцията лекува", "Скорост на лечение", "Обхват на лечение", "Автозареждане",
            };

            // Mongolian, the only list here with gaps. Every slot without a translation holds "="
            // instead of being left out. That keeps each later word at the same index as its
            // English source, for example "Дараагийн түвшин эхлүүлэх" still opposite "Launch Next
            // Level". To fill a gap, replace that "=" in place. Deleting it would shift every
            // following word in the block.
            Mongolian = new[] {
                "Би", "Нүүр", "Тоглогчид", "=", "Түвшин", "Үнэт зүйлс", "Тэрэгнүүд", "Лобби", "Тохиргоо", Mark,
                "=", "=", "Дайснууд", "Газрын зураг", "=",
                "Тойм", "=", "=", "=", "Модын жагсаалт",
                "Интерфейс", "Модууд", "Бүх тохиргоо", Mark,
                "Хайх", "Юу ч олдсонгүй.", "Хэл", Mark,
                "Чадварууд", "Бурхан горим", "Хязгааргүй энерги", "=", "=", "=", "=", "Нисэх",
                "Noclip", "=", "Эмчлэх", "Амилуулах", "=", "=",
                "=", "Идэвхтэй", "Дээд түвшин", "=", "Эд зүйлс", "=", "=",
                "=", "=", "=", "Гадаад төрх", "Нүдний өнгө", "=", "=",
                "=", "=", "Бүх сайжруулалт", "Нэмэх", "Дахин тохируулах", "=", "Зай", "Өндөр", "=",
                "=", "Хүч", "Байгалийн хоолой", "Микрофон шалгах", "=", "=", "=",
                "=", "Нэмэх / Хасах", "Хасах", "=", "=", "Хэмжээ", "=", Mark,
                "Түвшин сонгох", "Хурдан үйлдэл", "Бүгдийг эмчлэх", "Бүгдийг амилуулах", "=", "=", "=",
                "=", "Бүх дайсныг алах", "Бүх хаалгыг эвдэх", "Дараагийн түвшин эхлүүлэх", "=", "Түвшинг дахин ачаалах",
                "=", "Цуцлах", "Ертөнц", "=", "=", "=",
                "=", "=", "=", "=", "Лоббиг түгжих", "Тоглогчдын дээд тоо", "Цэнэглэх станц",
                "Хязгааргүй цэнэг", "Хязгааргүй батерей", "=", "=", "=", "Автомат цэнэглэлт",
            };

            // Afrikaans, complete. Some English words stay as they are, such as Spawn, Lobby, Mods
            // and Noclip, and these are finished entries, not gaps. The list keeps the same
            // five-block shape: Mark after "Instellings", after "Alle instellings", after "Taal"
            // and after "Herstel posisie". The Home block ends on "Outo-herlaai".
            Afrikaans = new[] {
                "Ek", "Tuis", "Spelers", "Spawn", "Vlak", "Kosbaarhede", "Karretjies", "Lobby", "Instellings", Mark,
                "Rondte", "Onttrekking", "Vyande", "Kaart", "Winkel/Trok",
                "Oorsig", "Deel opgraderings", "Reëls / Outo-herlewing", "Dra speler op rug", "Modlys",
                "Koppelvlak", "Mods", "Alle instellings", Mark,
                "Soek", "Niks gevind nie.", "Taal", Mark,
                "Kragte", "Godmodus", "Oneindige energie", "Geen vyand-aggro", "Geen oorlaai", "Geen omstamp", "Vyande met een hou", "Vlieg",
                "Noclip", "Oneindige battery (myne)", "Genees", "Herleef", "Teleporteer na trok", "Teleporteer na onttrekking",
                "Persoonlike opgraderingslimiet", "Aan", "Maks. vlak", "Per opgradering", "Inventaris", "Ekstra gleuwe", "Hou inventaris",
                "Gleufkyker", "Maak gleufkyker oop", "Maak gleufkyker toe", "Voorkoms", "Oogkleur", "Oogsiklus", "Tuimelvlerke",
                "Vlerke pienk", "Vlerke blou", "Alle opgraderings", "Voeg by", "Herstel", "Derde persoon", "Afstand", "Hoogte", "Verskuiwing",
                "Geraasonderdrukking", "Sterkte", "Natuurlike stem", "Mikrofoontoets", "Kosmetiese tekens", "Eis alles", "Veelvuldige keuse",
                "Hele stapel", "Voeg by / Verwyder", "Verwyder", "FPS-oorleg", "Werkverrigting-oorleg", "Grootte", "Herstel posisie", Mark,
                "Vlakkeuse", "Vinnige aksies", "Genees almal", "Herleef almal", "Almal na my", "Almal na trok", "Almal na onttrekking",
                "Vyande na my", "Maak alle vyande dood", "Breek alle deure", "Begin volgende vlak", "Open volgende onttrekking", "Laai vlak weer",
                "Voltooi onttrekking", "Kanselleer", "Wêreld", "Onbreekbare kosbaarhede", "Onbreekbare vyand-bolle", "Oneindige karberging",
                "Kar verpletter by botsing", "Buit van vertrekkers na trok", "Outo-herlewing", "Laat aansluit", "Sluit lobby", "Maks. spelers", "Laaistasie",
                "Oneindige lading", "Oneindige battery", "Stasie genees", "Genesingstempo", "Genesingsafstand", "Outo-herlaai",
            };

            // Italian, complete. "Mod" stands for English "Mods" and "Spawn" is kept as it is, and
            // each is a normal single entry. Apostrophes in "all'estrazione" and "all'urto" need
            // no escaping inside the double-quoted literals. The list holds the same 112 entries
            // as English, Mark included, with the Home block last and no Mark after it.
            Italian = new[] {
                "Io", "Inizio", "Giocatori", "Spawn", "Livello", "Oggetti di valore", "Carrelli", "Lobby", "Impostazioni", Mark,
                "Partita", "Estrazione", "Nemici", "Mappa", "Negozio/Camion",
                "Panoramica", "Condivisione potenziamenti", "Regole / Rianimazione auto", "Porta giocatore in spalla", "Elenco mod",
                "Interfaccia", "Mod", "Tutte le impostazioni", Mark,
                "Cerca", "Nessun risultato.", "Lingua", Mark,
                "Poteri", "Modalità dio", "Energia infinita", "Nemici non aggressivi", "Nessun sovraccarico", "Nessun atterramento", "Nemici in un colpo", "Volo",
                "Noclip", "Batteria infinita (mia)", "Cura", "Rianima", "Teletrasporto al camion", "Teletrasporto all'estrazione",
                "Limite potenziamenti personale", "Attivo", "Livello max", "Per potenziamento", "Inventario", "Slot extra", "Mantieni inventario",
                "Visore slot", "Apri visore slot", "Chiudi visore slot", "Aspetto", "Colore occhi", "Ciclo occhi", "Ali da capriola",
                "Ali rosa", "Ali blu", "Tutti i potenziamenti", "Aggiungi", "Azzera", "Terza persona", "Distanza", "Altezza", "Scostamento",
                "Soppressione rumore", "Intensità", "Voce naturale", "Test microfono", "Gettoni cosmetici", "Riscatta tutto", "Selezione multipla",
                "Pila intera", "Aggiungi / Rimuovi", "Rimuovi", "Overlay FPS", "Overlay prestazioni", "Dimensione", "Ripristina posizione", Mark,
                "Selezione livello", "Azioni rapide", "Cura tutti", "Rianima tutti", "Tutti da me", "Tutti al camion", "Tutti all'estrazione",
                "Nemici da me", "Uccidi tutti i nemici", "Rompi tutte le porte", "Avvia livello successivo", "Apri estrazione successiva", "Ricarica livello",
                "Completa estrazione", "Annulla", "Mondo", "Oggetti di valore indistruttibili", "Sfere nemiche infrangibili", "Deposito carrello infinito",
                "Il carrello schiaccia all'urto", "Bottino di chi esce al camion", "Rianimazione auto", "Ingresso in ritardo", "Blocca lobby", "Giocatori max", "Stazione di ricarica",
                "Carica infinita", "Batteria infinita", "La stazione cura", "Velocità di cura", "Raggio di cura", "Ricarica automatica",
            };

            // One slot per tongue, sized from Languages.Length, so it is 11 long here and grows on
            // its own when a name is added. It has to come after Languages is assigned, or reading
            // Length throws NullReferenceException. Every element of the new array starts as null.
            Tables = new System.Collections.Generic.Dictionary<string, string>[Languages.Length];
        }
    }
}
