/*
 * Supplies the capture program's user-interface text in ten languages, looked up by short string
 * keys such as "save" or "saved". When the class is first used, Build turns one pipe-delimited
 * string per language into a key-to-text table. It then adds further groups of keys through small
 * helper methods, and the finished tables stay in Data for the life of the process. SetLanguage
 * maps a requested code, or the current UI culture when asked for "auto", onto one of the ten
 * table codes and keeps it in Language. T then reads a key from that table, falling back first to
 * the English table and then to the key itself, so a missing text shows as English or as the raw
 * key rather than as an error. SetLanguage has to run before the first T call, because Language
 * starts out null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WelsaTec.Capture
{
    /// <summary>
    /// All state is static and shared by every caller. The tables are built once and afterwards
    /// only read, while Language is the single changeable choice that every later T call depends
    /// on.
    /// </summary>
    public static class Localizer
    {
        /// <summary>
        /// Static field initializers run in textual order, so Build runs once, before Languages is
        /// assigned and before the tables are first read. If Build throws, for example a
        /// KeyNotFoundException from a helper call on a table that was never parsed, the runtime
        /// wraps it in a TypeInitializationException, and every later use of Localizer fails the
        /// same way.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Data = Build();
        /// <summary>
        /// The offered choices are "auto" plus the ten codes Build creates tables for. Each code
        /// passed to SetLanguage maps back to itself. For example, "pt-BR" is lowered to "pt-br",
        /// matches the "pt" test and is stored as "pt-BR", while "zh-CN" becomes "zh-cn", misses
        /// the Traditional tests, hits "zh" and is stored as "zh-CN".
        /// </summary>
        public static string[] Languages = new string[] { "auto", "en", "zh-CN", "zh-TW", "de", "es", "fr", "ja", "ko", "pt-BR", "ru" };
        /// <summary>
        /// This is null until SetLanguage first runs, and only SetLanguage assigns it. After that
        /// it always holds one of the exact-cased keys of Data, which T's first lookup needs
        /// because those keys are compared case-sensitively.
        /// </summary>
        public static string Language { get; private set; }

        /// <summary>
        /// Reduces any culture or language name to one of the ten table codes by lowercasing it and
        /// testing prefixes in a fixed order, with English as the catch-all. Every path ends in
        /// exactly one assignment to Language, so after a call Language is never null and always
        /// names a built table. For example, "de-AT" gives "de", "pt-PT" gives "pt-BR", "es-MX"
        /// gives "es", and "it-IT" matches no test and gives "en".
        /// </summary>
        public static void SetLanguage(string requested)
        {
            string value = requested;
            // Null, empty and the exact string "auto" all defer to the current UI culture, so a
            // culture named "ja-JP" ends as "ja". This comparison is case-sensitive and comes
            // before lowercasing, so "AUTO" is not treated as automatic: it is lowered to "auto",
            // matches no prefix and ends as "en". The invariant culture has an empty Name, which
            // likewise falls through to "en".
            if (String.IsNullOrEmpty(value) || value == "auto") value = CultureInfo.CurrentUICulture.Name;
            // Lowering lets every prefix test below be written in lowercase only, so "ZH-TW" and
            // "zh-tw" reach the same branch. The invariant form gives the same letters whatever
            // the current culture is.
            value = value.ToLowerInvariant();
            // This branch must stay ahead of the plain "zh" test; otherwise "zh-tw" would match
            // "zh" first and get Simplified text. "zh-hk", "zh-mo" and "zh-hant" are sent to the
            // Traditional table too. Other Chinese names, such as "zh-cn", "zh-sg" or "zh-hans", fall
            // through to "zh-CN".
            if (value.StartsWith("zh-tw") || value.StartsWith("zh-hk") || value.StartsWith("zh-mo") || value.StartsWith("zh-hant")) Language = "zh-TW";
            else if (value.StartsWith("zh")) Language = "zh-CN";
            else if (value.StartsWith("de")) Language = "de";
            else if (value.StartsWith("es")) Language = "es";
            else if (value.StartsWith("fr")) Language = "fr";
            else if (value.StartsWith("ja")) Language = "ja";
            else if (value.StartsWith("ko")) Language = "ko";
            else if (value.StartsWith("pt")) Language = "pt-BR";
            else if (value.StartsWith("ru")) Language = "ru";
            else Language = "en";
        }

        /// <summary>
        /// Returns the text for a key in the current language through a three-step lookup: the
        /// table for Language, then the English table, then the key itself. With Language "de",
        /// "save" gives "Speichern", and a key absent from the German table but present in English
        /// would give the English text. "Save" gives "Save", because key comparison is
        /// case-sensitive and no table holds that spelling. Texts with {0} come back unformatted,
        /// so the caller fills them, e.g. string.Format(T("saved"), path).
        /// </summary>
        public static string T(string key)
        {
            Dictionary<string, string> translation;
            string value;
            // Both lookups must succeed to return here. If Language is still null because
            // SetLanguage has not run, Dictionary.TryGetValue throws ArgumentNullException instead
            // of falling back, and a null key does the same.
            if (Data.TryGetValue(Language, out translation) && translation.TryGetValue(key, out value)) return value;
            // Build always creates the "en" table, so this indexer cannot fail for a missing
            // language once the class has initialized. Returning the key itself makes a missing
            // text visible on screen as its identifier, such as "no_such_key", rather than
            // throwing.
            return Data["en"].ContainsKey(key) ? Data["en"][key] : key;
        }

        /// <summary>
        /// Builds one key-to-text table per language code. Each table starts from a flat
        /// "key|text|key|text…" string parsed by ParseTable. The helper calls after that add groups of keys
        /// to every language. Every result["xx"] read below needs the matching ParseTable assignment to have
        /// run first, or it throws KeyNotFoundException. Later assignments overwrite earlier ones
        /// with the same key.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> Build()
        {
            // The default string comparer is ordinal and case-sensitive, so "zh-cn" would not find
            // the "zh-CN" table. That is why SetLanguage stores codes with exactly this casing.
            var result = new Dictionary<string, Dictionary<string, string>>();
            // English is the fallback for every other language, so it should hold every key any
            // table uses. Texts containing {0}, such as "saved", keep that placeholder in every
            // language so the same format argument fits all of them. No text may contain '|',
            // because ParseTable would read it as a separator and shift every following key/text pair.
            result["en"] = ParseTable("app|WelsaTec Capture|tagline|Capture clearly. Explain instantly.|capture|New capture|region|Region|fullscreen|Full screen|monitor|Current monitor|active|Active window|window|Choose window|fixed|Fixed size|last|Repeat last|scrolling|Scrolling|record_gif|Record GIF|recording|Recording…|stitching|Capturing and stitching…|history|Recent captures|empty|Your captures will appear here|settings|Capture settings|delay|Delay|seconds|seconds|cursor|Include mouse pointer|copy|Copy after capture|autosave|Save automatically|editor|Open editor after capture|folder|Save folder|browse|Browse|format|Image format|language|Language|ready|Ready|capturing|Preparing capture…|saved|Saved to {0}|open_folder|Open folder|copy_path|Copy path|delete|Delete|edit|Edit|save_as|Save as|save|Save|undo|Undo|redo|Redo|crop|Crop|arrow|Arrow|line|Line|rectangle|Rectangle|ellipse|Ellipse|pen|Pen|highlight|Highlighter|text|Text|step|Step|blur|Blur|pixelate|Pixelate|select_hint|Drag to select. Esc cancels.|cancel|Cancel|options|Options|about|About|privacy|Private by default: nothing is uploaded.|all_files|All image files|error|Could not complete the action.|fixed_size|Fixed capture size|width|Width|height|Height|ok|OK|close|Close|zoom|Zoom|fit|Fit|clipboard|Copied to clipboard|search|Search captures|no_last|No previous region is available.|hotkey_hint|Print Screen: region · Alt+Print Screen: active window|quality|JPEG quality|name_template|File name template|theme|Theme|light|Light|dark|Dark");
            // Like English, this string already contains scrolling, record_gif, recording and
            // stitching, so no RecordingText call is made for zh-CN.
            result["zh-CN"] = ParseTable("app|WelsaTec 截图|tagline|清晰捕获，即刻说明。|capture|新建截图|region|矩形区域|fullscreen|整个屏幕|monitor|当前显示器|active|活动窗口|window|选择窗口|fixed|固定尺寸|last|重复上次|scrolling|滚动长截图|record_gif|录制 GIF|recording|正在录制…|stitching|正在捕获并拼接…|history|最近截图|empty|截图会显示在这里|settings|截图设置|delay|延时|seconds|秒|cursor|包含鼠标指针|copy|截图后复制|autosave|自动保存|editor|截图后打开编辑器|folder|保存文件夹|browse|浏览|format|图像格式|language|语言|ready|就绪|capturing|正在准备截图…|saved|已保存到 {0}|open_folder|打开文件夹|copy_path|复制路径|delete|删除|edit|编辑|save_as|另存为|save|保存|undo|撤销|redo|重做|crop|裁剪|arrow|箭头|line|直线|rectangle|矩形|ellipse|椭圆|pen|画笔|highlight|荧光笔|text|文字|step|步骤编号|blur|模糊|pixelate|像素化|select_hint|拖动以选择区域，按 Esc 取消。|cancel|取消|options|选项|about|关于|privacy|默认保护隐私：不会上传任何内容。|all_files|所有图像文件|error|无法完成此操作。|fixed_size|固定截图尺寸|width|宽度|height|高度|ok|确定|close|关闭|zoom|缩放|fit|适合窗口|clipboard|已复制到剪贴板|search|搜索截图|no_last|还没有可重复的区域。|hotkey_hint|Print Screen：区域截图 · Alt+Print Screen：活动窗口|quality|JPEG 质量|name_template|文件名模板|theme|主题|light|浅色|dark|深色");
            // This string and the ones for the other seven languages leave out scrolling,
            // record_gif, recording and stitching. The RecordingText calls below add those four keys to each
            // of them.
            result["zh-TW"] = ParseTable("app|WelsaTec 擷取|tagline|清楚擷取，立即說明。|capture|新增擷取|region|矩形區域|fullscreen|全螢幕|monitor|目前顯示器|active|作用中視窗|window|選擇視窗|fixed|固定尺寸|last|重複上次|history|最近擷取|empty|擷取內容會顯示在這裡|settings|擷取設定|delay|延遲|seconds|秒|cursor|包含滑鼠指標|copy|擷取後複製|autosave|自動儲存|editor|擷取後開啟編輯器|folder|儲存資料夾|browse|瀏覽|format|影像格式|language|語言|ready|就緒|capturing|正在準備擷取…|saved|已儲存至 {0}|open_folder|開啟資料夾|copy_path|複製路徑|delete|刪除|edit|編輯|save_as|另存新檔|save|儲存|undo|復原|redo|重做|crop|裁切|arrow|箭頭|line|直線|rectangle|矩形|ellipse|橢圓|pen|畫筆|highlight|螢光筆|text|文字|step|步驟編號|blur|模糊|pixelate|像素化|select_hint|拖曳以選取區域，按 Esc 取消。|cancel|取消|options|選項|about|關於|privacy|預設保護隱私：不會上傳任何內容。|all_files|所有影像檔|error|無法完成此操作。|fixed_size|固定擷取尺寸|width|寬度|height|高度|ok|確定|close|關閉|zoom|縮放|fit|符合視窗|clipboard|已複製到剪貼簿|search|搜尋擷取|no_last|尚無可重複的區域。|hotkey_hint|Print Screen：區域擷取 · Alt+Print Screen：作用中視窗|quality|JPEG 品質|name_template|檔名範本|theme|主題|light|淺色|dark|深色");
            result["de"] = ParseTable("app|WelsaTec Capture|tagline|Klar erfassen. Sofort erklären.|capture|Neue Aufnahme|region|Bereich|fullscreen|Vollbild|monitor|Aktueller Monitor|active|Aktives Fenster|window|Fenster wählen|fixed|Feste Größe|last|Letzte wiederholen|history|Letzte Aufnahmen|empty|Ihre Aufnahmen erscheinen hier|settings|Aufnahmeeinstellungen|delay|Verzögerung|seconds|Sekunden|cursor|Mauszeiger einschließen|copy|Nach Aufnahme kopieren|autosave|Automatisch speichern|editor|Editor nach Aufnahme öffnen|folder|Speicherordner|browse|Durchsuchen|format|Bildformat|language|Sprache|ready|Bereit|capturing|Aufnahme wird vorbereitet…|saved|Gespeichert unter {0}|open_folder|Ordner öffnen|copy_path|Pfad kopieren|delete|Löschen|edit|Bearbeiten|save_as|Speichern unter|save|Speichern|undo|Rückgängig|redo|Wiederholen|crop|Zuschneiden|arrow|Pfeil|line|Linie|rectangle|Rechteck|ellipse|Ellipse|pen|Stift|highlight|Textmarker|text|Text|step|Schritt|blur|Weichzeichnen|pixelate|Verpixeln|select_hint|Zum Auswählen ziehen. Esc bricht ab.|cancel|Abbrechen|options|Optionen|about|Info|privacy|Standardmäßig privat: Nichts wird hochgeladen.|all_files|Alle Bilddateien|error|Aktion konnte nicht abgeschlossen werden.|fixed_size|Feste Aufnahmegröße|width|Breite|height|Höhe|ok|OK|close|Schließen|zoom|Zoom|fit|Anpassen|clipboard|In die Zwischenablage kopiert|search|Aufnahmen suchen|no_last|Kein vorheriger Bereich verfügbar.|hotkey_hint|Druck: Bereich · Alt+Druck: aktives Fenster|quality|JPEG-Qualität|name_template|Dateinamenvorlage|theme|Design|light|Hell|dark|Dunkel");
            result["es"] = ParseTable("app|WelsaTec Capture|tagline|Captura con claridad. Explica al instante.|capture|Nueva captura|region|Región|fullscreen|Pantalla completa|monitor|Monitor actual|active|Ventana activa|window|Elegir ventana|fixed|Tamaño fijo|last|Repetir última|history|Capturas recientes|empty|Tus capturas aparecerán aquí|settings|Ajustes de captura|delay|Retraso|seconds|segundos|cursor|Incluir puntero|copy|Copiar tras capturar|autosave|Guardar automáticamente|editor|Abrir editor tras capturar|folder|Carpeta de guardado|browse|Examinar|format|Formato de imagen|language|Idioma|ready|Listo|capturing|Preparando captura…|saved|Guardado en {0}|open_folder|Abrir carpeta|copy_path|Copiar ruta|delete|Eliminar|edit|Editar|save_as|Guardar como|save|Guardar|undo|Deshacer|redo|Rehacer|crop|Recortar|arrow|Flecha|line|Línea|rectangle|Rectángulo|ellipse|Elipse|pen|Lápiz|highlight|Resaltador|text|Texto|step|Paso|blur|Desenfocar|pixelate|Pixelar|select_hint|Arrastra para seleccionar. Esc cancela.|cancel|Cancelar|options|Opciones|about|Acerca de|privacy|Privado de forma predeterminada: no se sube nada.|all_files|Todos los archivos de imagen|error|No se pudo completar la acción.|fixed_size|Tamaño fijo de captura|width|Ancho|height|Alto|ok|Aceptar|close|Cerrar|zoom|Zoom|fit|Ajustar|clipboard|Copiado al portapapeles|search|Buscar capturas|no_last|No hay una región anterior disponible.|hotkey_hint|Impr Pant: región · Alt+Impr Pant: ventana activa|quality|Calidad JPEG|name_template|Plantilla de nombre|theme|Tema|light|Claro|dark|Oscuro");
            result["fr"] = ParseTable("app|WelsaTec Capture|tagline|Capturez clairement. Expliquez aussitôt.|capture|Nouvelle capture|region|Zone|fullscreen|Plein écran|monitor|Écran actuel|active|Fenêtre active|window|Choisir une fenêtre|fixed|Taille fixe|last|Répéter la dernière|history|Captures récentes|empty|Vos captures apparaîtront ici|settings|Paramètres de capture|delay|Délai|seconds|secondes|cursor|Inclure le pointeur|copy|Copier après capture|autosave|Enregistrer automatiquement|editor|Ouvrir l’éditeur après capture|folder|Dossier d’enregistrement|browse|Parcourir|format|Format d’image|language|Langue|ready|Prêt|capturing|Préparation de la capture…|saved|Enregistré dans {0}|open_folder|Ouvrir le dossier|copy_path|Copier le chemin|delete|Supprimer|edit|Modifier|save_as|Enregistrer sous|save|Enregistrer|undo|Annuler|redo|Rétablir|crop|Rogner|arrow|Flèche|line|Ligne|rectangle|Rectangle|ellipse|Ellipse|pen|Crayon|highlight|Surligneur|text|Texte|step|Étape|blur|Flouter|pixelate|Pixelliser|select_hint|Faites glisser pour sélectionner. Échap annule.|cancel|Annuler|options|Options|about|À propos|privacy|Privé par défaut : aucun envoi en ligne.|all_files|Tous les fichiers image|error|Impossible de terminer l’action.|fixed_size|Taille de capture fixe|width|Largeur|height|Hauteur|ok|OK|close|Fermer|zoom|Zoom|fit|Ajuster|clipboard|Copié dans le presse-papiers|search|Rechercher des captures|no_last|Aucune zone précédente disponible.|hotkey_hint|Impr. écran : zone · Alt+Impr. écran : fenêtre active|quality|Qualité JPEG|name_template|Modèle de nom de fichier|theme|Thème|light|Clair|dark|Sombre");
            // Here {0} sits at the start of "saved" ("{0} に保存しました"). Composite formatting fills
            // the placeholder wherever it stands, so the same path argument works although the
            // word order differs from English; the Korean table does the same.
            result["ja"] = ParseTable("app|WelsaTec Capture|tagline|明確にキャプチャ。すぐに伝わる。|capture|新しいキャプチャ|region|領域|fullscreen|全画面|monitor|現在のモニター|active|アクティブウィンドウ|window|ウィンドウを選択|fixed|固定サイズ|last|前回を繰り返す|history|最近のキャプチャ|empty|キャプチャはここに表示されます|settings|キャプチャ設定|delay|遅延|seconds|秒|cursor|マウスポインターを含める|copy|キャプチャ後にコピー|autosave|自動保存|editor|キャプチャ後にエディターを開く|folder|保存先フォルダー|browse|参照|format|画像形式|language|言語|ready|準備完了|capturing|キャプチャを準備しています…|saved|{0} に保存しました|open_folder|フォルダーを開く|copy_path|パスをコピー|delete|削除|edit|編集|save_as|名前を付けて保存|save|保存|undo|元に戻す|redo|やり直す|crop|切り抜き|arrow|矢印|line|線|rectangle|四角形|ellipse|楕円|pen|ペン|highlight|蛍光ペン|text|テキスト|step|手順番号|blur|ぼかし|pixelate|モザイク|select_hint|ドラッグして選択します。Esc でキャンセル。|cancel|キャンセル|options|オプション|about|バージョン情報|privacy|既定で非公開：アップロードは行いません。|all_files|すべての画像ファイル|error|操作を完了できませんでした。|fixed_size|固定キャプチャサイズ|width|幅|height|高さ|ok|OK|close|閉じる|zoom|ズーム|fit|ウィンドウに合わせる|clipboard|クリップボードにコピーしました|search|キャプチャを検索|no_last|前回の領域はありません。|hotkey_hint|Print Screen：領域 · Alt+Print Screen：アクティブウィンドウ|quality|JPEG 品質|name_template|ファイル名テンプレート|theme|テーマ|light|ライト|dark|ダーク");
            result["ko"] = ParseTable("app|WelsaTec Capture|tagline|선명하게 캡처하고 바로 설명하세요.|capture|새 캡처|region|영역|fullscreen|전체 화면|monitor|현재 모니터|active|활성 창|window|창 선택|fixed|고정 크기|last|마지막 반복|history|최근 캡처|empty|캡처가 여기에 표시됩니다|settings|캡처 설정|delay|지연|seconds|초|cursor|마우스 포인터 포함|copy|캡처 후 복사|autosave|자동 저장|editor|캡처 후 편집기 열기|folder|저장 폴더|browse|찾아보기|format|이미지 형식|language|언어|ready|준비됨|capturing|캡처 준비 중…|saved|{0}에 저장됨|open_folder|폴더 열기|copy_path|경로 복사|delete|삭제|edit|편집|save_as|다른 이름으로 저장|save|저장|undo|실행 취소|redo|다시 실행|crop|자르기|arrow|화살표|line|선|rectangle|사각형|ellipse|타원|pen|펜|highlight|형광펜|text|텍스트|step|단계 번호|blur|흐리게|pixelate|모자이크|select_hint|드래그하여 선택하세요. Esc로 취소합니다.|cancel|취소|options|옵션|about|정보|privacy|기본 비공개: 아무것도 업로드하지 않습니다.|all_files|모든 이미지 파일|error|작업을 완료할 수 없습니다.|fixed_size|고정 캡처 크기|width|너비|height|높이|ok|확인|close|닫기|zoom|확대/축소|fit|창에 맞춤|clipboard|클립보드에 복사됨|search|캡처 검색|no_last|이전 영역이 없습니다.|hotkey_hint|Print Screen: 영역 · Alt+Print Screen: 활성 창|quality|JPEG 품질|name_template|파일 이름 템플릿|theme|테마|light|밝게|dark|어둡게");
            result["pt-BR"] = ParseTable("app|WelsaTec Capture|tagline|Capture com clareza. Explique na hora.|capture|Nova captura|region|Região|fullscreen|Tela inteira|monitor|Monitor atual|active|Janela ativa|window|Escolher janela|fixed|Tamanho fixo|last|Repetir última|history|Capturas recentes|empty|Suas capturas aparecerão aqui|settings|Configurações de captura|delay|Atraso|seconds|segundos|cursor|Incluir ponteiro do mouse|copy|Copiar após capturar|autosave|Salvar automaticamente|editor|Abrir editor após capturar|folder|Pasta de salvamento|browse|Procurar|format|Formato da imagem|language|Idioma|ready|Pronto|capturing|Preparando captura…|saved|Salvo em {0}|open_folder|Abrir pasta|copy_path|Copiar caminho|delete|Excluir|edit|Editar|save_as|Salvar como|save|Salvar|undo|Desfazer|redo|Refazer|crop|Cortar|arrow|Seta|line|Linha|rectangle|Retângulo|ellipse|Elipse|pen|Caneta|highlight|Marca-texto|text|Texto|step|Etapa|blur|Desfocar|pixelate|Pixelizar|select_hint|Arraste para selecionar. Esc cancela.|cancel|Cancelar|options|Opções|about|Sobre|privacy|Privado por padrão: nada é enviado.|all_files|Todos os arquivos de imagem|error|Não foi possível concluir a ação.|fixed_size|Tamanho fixo da captura|width|Largura|height|Altura|ok|OK|close|Fechar|zoom|Zoom|fit|Ajustar|clipboard|Copiado para a área de transferência|search|Pesquisar capturas|no_last|Nenhuma região anterior disponível.|hotkey_hint|Print Screen: região · Alt+Print Screen: janela ativa|quality|Qualidade JPEG|name_template|Modelo de nome do arquivo|theme|Tema|light|Claro|dark|Escuro");
            result["ru"] = ParseTable("app|WelsaTec Capture|tagline|Чёткий снимок. Мгновенное объяснение.|capture|Новый снимок|region|Область|fullscreen|Весь экран|monitor|Текущий монитор|active|Активное окно|window|Выбрать окно|fixed|Заданный размер|last|Повторить последний|history|Недавние снимки|empty|Здесь появятся ваши снимки|settings|Параметры снимка|delay|Задержка|seconds|секунд|cursor|Включить указатель мыши|copy|Копировать после снимка|autosave|Сохранять автоматически|editor|Открыть редактор после снимка|folder|Папка сохранения|browse|Обзор|format|Формат изображения|language|Язык|ready|Готово|capturing|Подготовка снимка…|saved|Сохранено: {0}|open_folder|Открыть папку|copy_path|Копировать путь|delete|Удалить|edit|Изменить|save_as|Сохранить как|save|Сохранить|undo|Отменить|redo|Повторить|crop|Обрезать|arrow|Стрелка|line|Линия|rectangle|Прямоугольник|ellipse|Эллипс|pen|Перо|highlight|Маркер|text|Текст|step|Шаг|blur|Размытие|pixelate|Пикселизация|select_hint|Перетащите для выбора. Esc — отмена.|cancel|Отмена|options|Параметры|about|О программе|privacy|По умолчанию приватно: ничего не отправляется.|all_files|Все файлы изображений|error|Не удалось выполнить действие.|fixed_size|Заданный размер снимка|width|Ширина|height|Высота|ok|OK|close|Закрыть|zoom|Масштаб|fit|По размеру окна|clipboard|Скопировано в буфер обмена|search|Поиск снимков|no_last|Предыдущая область недоступна.|hotkey_hint|Print Screen: область · Alt+Print Screen: активное окно|quality|Качество JPEG|name_template|Шаблон имени файла|theme|Тема|light|Светлая|dark|Тёмная");
            // These calls read result["zh-TW"] and the other tables, so they must stay below the
            // ParseTable assignments. Without them, T("scrolling") with Language "de" would fall
            // back to the English "Scrolling".
            RecordingText(result["zh-TW"], "捲動長擷取", "錄製 GIF", "正在錄製…", "正在擷取並拼接…");
            RecordingText(result["de"], "Scrollaufnahme", "GIF aufnehmen", "Aufnahme läuft…", "Aufnahme und Zusammenfügen…");
            RecordingText(result["es"], "Captura con desplazamiento", "Grabar GIF", "Grabando…", "Capturando y uniendo…");
            RecordingText(result["fr"], "Capture avec défilement", "Enregistrer un GIF", "Enregistrement…", "Capture et assemblage…");
            RecordingText(result["ja"], "スクロールキャプチャ", "GIF を録画", "録画中…", "キャプチャして結合中…");
            RecordingText(result["ko"], "스크롤 캡처", "GIF 녹화", "녹화 중…", "캡처 및 연결 중…");
            RecordingText(result["pt-BR"], "Captura com rolagem", "Gravar GIF", "Gravando…", "Capturando e unindo…");
            RecordingText(result["ru"], "Снимок с прокруткой", "Записать GIF", "Идёт запись…", "Съёмка и склейка…");
            // From here on, each helper writes a fixed set of keys into one table, and each is
            // called once for all ten languages. A new language needs a ParseTable line plus one call to
            // every helper, or its missing keys show in English.
            PresetText(result["en"], "Preset", "Custom", "Quick copy", "Documentation", "Private edit", "Local archive");
            PresetText(result["zh-CN"], "预设", "自定义", "快速复制", "文档制作", "隐私编辑", "本地归档");
            PresetText(result["zh-TW"], "預設", "自訂", "快速複製", "文件製作", "隱私編輯", "本機封存");
            PresetText(result["de"], "Voreinstellung", "Benutzerdefiniert", "Schnell kopieren", "Dokumentation", "Privat bearbeiten", "Lokales Archiv");
            PresetText(result["es"], "Preajuste", "Personalizado", "Copia rápida", "Documentación", "Edición privada", "Archivo local");
            PresetText(result["fr"], "Préréglage", "Personnalisé", "Copie rapide", "Documentation", "Édition privée", "Archive locale");
            PresetText(result["ja"], "プリセット", "カスタム", "すぐにコピー", "文書作成", "非公開編集", "ローカル保存");
            PresetText(result["ko"], "사전 설정", "사용자 지정", "빠른 복사", "문서 작성", "비공개 편집", "로컬 보관");
            PresetText(result["pt-BR"], "Predefinição", "Personalizado", "Cópia rápida", "Documentação", "Edição privada", "Arquivo local");
            PresetText(result["ru"], "Профиль", "Пользовательский", "Быстрое копирование", "Документация", "Приватное редактирование", "Локальный архив");
            // The five arguments fill canvas, color, drawing_color, line_width and
            // restart_language in that order. Swapping two arguments would silently swap the
            // labels, since nothing checks which text lands under which key.
            CanvasText(result["en"], "Editing canvas", "Color", "Drawing color", "Line width", "Language saved. Restart WelsaTec Capture to apply it everywhere.");
            CanvasText(result["zh-CN"], "图像编辑画布", "颜色", "绘图颜色", "线条宽度", "语言设置已保存。重新启动 WelsaTec Capture 后会应用到全部界面。");
            CanvasText(result["zh-TW"], "影像編輯畫布", "色彩", "繪圖色彩", "線條寬度", "語言設定已儲存。重新啟動 WelsaTec Capture 後會套用至全部介面。");
            CanvasText(result["de"], "Bearbeitungsfläche", "Farbe", "Zeichenfarbe", "Linienbreite", "Sprache gespeichert. Starten Sie WelsaTec Capture neu, um sie überall anzuwenden.");
            CanvasText(result["es"], "Lienzo de edición", "Color", "Color de dibujo", "Grosor de línea", "Idioma guardado. Reinicia WelsaTec Capture para aplicarlo en toda la interfaz.");
            CanvasText(result["fr"], "Zone d’édition", "Couleur", "Couleur de dessin", "Épaisseur du trait", "Langue enregistrée. Redémarrez WelsaTec Capture pour l’appliquer partout.");
            CanvasText(result["ja"], "画像編集キャンバス", "色", "描画色", "線の太さ", "言語を保存しました。WelsaTec Capture を再起動すると全画面に反映されます。");
            CanvasText(result["ko"], "이미지 편집 캔버스", "색", "그리기 색", "선 두께", "언어가 저장되었습니다. 모든 화면에 적용하려면 WelsaTec Capture를 다시 시작하세요.");
            CanvasText(result["pt-BR"], "Tela de edição", "Cor", "Cor do desenho", "Espessura da linha", "Idioma salvo. Reinicie o WelsaTec Capture para aplicá-lo em toda a interface.");
            CanvasText(result["ru"], "Холст редактирования", "Цвет", "Цвет рисования", "Толщина линии", "Язык сохранён. Перезапустите WelsaTec Capture, чтобы применить его во всём интерфейсе.");
            // This helper writes a single key. Like every helper here it uses the indexer, so
            // calling it twice for one language keeps the later text.
            Mp4Text(result["en"], "Record MP4");
            Mp4Text(result["zh-CN"], "录制 MP4");
            Mp4Text(result["zh-TW"], "錄製 MP4");
            Mp4Text(result["de"], "MP4 aufnehmen");
            Mp4Text(result["es"], "Grabar MP4");
            Mp4Text(result["fr"], "Enregistrer en MP4");
            Mp4Text(result["ja"], "MP4 を録画");
            Mp4Text(result["ko"], "MP4 녹화");
            Mp4Text(result["pt-BR"], "Gravar MP4");
            Mp4Text(result["ru"], "Записать MP4");
            // The three labels go, in order, to duration, frame_rate and scroll_frames, matching
            // OptionText's parameter order.
            OptionText(result["en"], "Duration (seconds)", "Frame rate", "Maximum scroll frames");
            OptionText(result["zh-CN"], "时长（秒）", "帧率", "最大滚动帧数");
            OptionText(result["zh-TW"], "時長（秒）", "影格率", "最大捲動影格數");
            OptionText(result["de"], "Dauer (Sekunden)", "Bildrate", "Maximale Scroll-Frames");
            OptionText(result["es"], "Duración (segundos)", "Fotogramas por segundo", "Máximo de fotogramas de desplazamiento");
            OptionText(result["fr"], "Durée (secondes)", "Images par seconde", "Images de défilement maximales");
            OptionText(result["ja"], "録画時間（秒）", "フレームレート", "最大スクロールフレーム数");
            OptionText(result["ko"], "녹화 시간(초)", "프레임 속도", "최대 스크롤 프레임 수");
            OptionText(result["pt-BR"], "Duração (segundos)", "Taxa de quadros", "Máximo de quadros de rolagem");
            OptionText(result["ru"], "Длительность (секунды)", "Частота кадров", "Максимум кадров прокрутки");
            // These keys (redact, picker, measure) are distinct from "blur" and "pixelate", which
            // come from the parsed strings, so both sets of tool names exist side by side.
            ToolText(result["en"], "Redact", "Color picker", "Measure");
            ToolText(result["zh-CN"], "遮盖", "取色器", "测量");
            ToolText(result["zh-TW"], "遮蓋", "取色器", "測量");
            ToolText(result["de"], "Schwärzen", "Farbpipette", "Messen");
            ToolText(result["es"], "Censurar", "Selector de color", "Medir");
            ToolText(result["fr"], "Masquer", "Pipette", "Mesurer");
            ToolText(result["ja"], "墨消し", "カラーピッカー", "計測");
            ToolText(result["ko"], "가리기", "색상 선택기", "측정");
            ToolText(result["pt-BR"], "Ocultar", "Seletor de cores", "Medir");
            ToolText(result["ru"], "Скрыть", "Пипетка", "Измерить");
            // The third argument is stored under "disabled" and the fourth, the conflict message,
            // under "hotkey_conflict"; the first two label the region and active-window hotkeys.
            HotkeyText(result["en"], "Region hotkey", "Active-window hotkey", "Disabled", "This hotkey is already used by another application.");
            HotkeyText(result["zh-CN"], "区域截图快捷键", "活动窗口快捷键", "禁用", "此快捷键已被其他程序占用。");
            HotkeyText(result["zh-TW"], "區域擷取快速鍵", "作用中視窗快速鍵", "停用", "此快速鍵已被其他程式使用。");
            HotkeyText(result["de"], "Bereichs-Tastenkürzel", "Fenster-Tastenkürzel", "Deaktiviert", "Dieses Tastenkürzel wird bereits von einer anderen Anwendung verwendet.");
            HotkeyText(result["es"], "Atajo de región", "Atajo de ventana activa", "Desactivado", "Otra aplicación ya usa este atajo.");
            HotkeyText(result["fr"], "Raccourci de zone", "Raccourci de fenêtre active", "Désactivé", "Ce raccourci est déjà utilisé par une autre application.");
            HotkeyText(result["ja"], "領域のショートカット", "アクティブ ウィンドウのショートカット", "無効", "このショートカットは別のアプリで使用されています。");
            HotkeyText(result["ko"], "영역 단축키", "활성 창 단축키", "사용 안 함", "다른 앱에서 이미 이 단축키를 사용하고 있습니다.");
            HotkeyText(result["pt-BR"], "Atalho de região", "Atalho da janela ativa", "Desativado", "Este atalho já está sendo usado por outro aplicativo.");
            HotkeyText(result["ru"], "Клавиша области", "Клавиша активного окна", "Отключено", "Это сочетание уже используется другим приложением.");
            // Keys with only one text per language are set directly with the indexer rather than
            // through a helper. The effect is the same as a one-key helper, and a language left
            // out here would show the English "Local diagnostics".
            result["en"]["diagnostics"] = "Local diagnostics";
            result["zh-CN"]["diagnostics"] = "本地诊断";
            result["zh-TW"]["diagnostics"] = "本機診斷";
            result["de"]["diagnostics"] = "Lokale Diagnose";
            result["es"]["diagnostics"] = "Diagnóstico local";
            result["fr"]["diagnostics"] = "Diagnostic local";
            result["ja"]["diagnostics"] = "ローカル診断";
            result["ko"]["diagnostics"] = "로컬 진단";
            result["pt-BR"]["diagnostics"] = "Diagnóstico local";
            result["ru"]["diagnostics"] = "Локальная диагностика";
            // "scrolling_horizontal" is a separate key from "scrolling", so setting it leaves the
            // vertical label from ParseTable or RecordingText untouched.
            result["en"]["scrolling_horizontal"] = "Horizontal scrolling";
            result["zh-CN"]["scrolling_horizontal"] = "横向滚动长截图";
            result["zh-TW"]["scrolling_horizontal"] = "橫向捲動擷取";
            result["de"]["scrolling_horizontal"] = "Horizontale Scrollaufnahme";
            result["es"]["scrolling_horizontal"] = "Captura horizontal desplazable";
            result["fr"]["scrolling_horizontal"] = "Capture horizontale défilante";
            result["ja"]["scrolling_horizontal"] = "横スクロールキャプチャ";
            result["ko"]["scrolling_horizontal"] = "가로 스크롤 캡처";
            result["pt-BR"]["scrolling_horizontal"] = "Captura com rolagem horizontal";
            result["ru"]["scrolling_horizontal"] = "Горизонтальный снимок с прокруткой";
            // The third, fifth and sixth arguments carry {0} and become text_copied,
            // redact_confirm and redacted_count. The fourth, stored as no_sensitive, has no
            // placeholder. Each language puts the placeholder where its grammar needs it, e.g. the
            // Russian count "Скрыто областей: {0}." puts it last.
            OcrText(result["en"], "Copy text", "Auto-redact", "Copied text from {0} words.", "No likely email address, phone number, IP address, or account number was found.", "Redact {0} detected sensitive regions? Review the result before sharing.", "Redacted {0} regions.");
            OcrText(result["zh-CN"], "复制文字", "自动遮盖敏感信息", "已复制从 {0} 个词识别出的文字。", "未发现可能的邮箱、电话号码、IP 地址或账号。", "要遮盖检测到的 {0} 处敏感区域吗？分享前请检查结果。", "已遮盖 {0} 处区域。");
            OcrText(result["zh-TW"], "複製文字", "自動遮蔽敏感資訊", "已複製從 {0} 個詞辨識出的文字。", "未發現可能的電子郵件、電話號碼、IP 位址或帳號。", "要遮蔽偵測到的 {0} 處敏感區域嗎？分享前請檢查結果。", "已遮蔽 {0} 處區域。");
            OcrText(result["de"], "Text kopieren", "Automatisch schwärzen", "Text aus {0} Wörtern kopiert.", "Keine wahrscheinlichen sensiblen Daten gefunden.", "{0} erkannte sensible Bereiche schwärzen? Ergebnis vor dem Teilen prüfen.", "{0} Bereiche geschwärzt.");
            OcrText(result["es"], "Copiar texto", "Ocultar datos automáticamente", "Texto de {0} palabras copiado.", "No se encontraron datos sensibles probables.", "¿Ocultar {0} regiones sensibles detectadas? Revisa el resultado antes de compartirlo.", "Se ocultaron {0} regiones.");
            OcrText(result["fr"], "Copier le texte", "Masquage automatique", "Texte de {0} mots copié.", "Aucune donnée sensible probable détectée.", "Masquer les {0} zones sensibles détectées ? Vérifiez avant de partager.", "{0} zones masquées.");
            OcrText(result["ja"], "文字をコピー", "機密情報を自動マスク", "{0} 語から認識した文字をコピーしました。", "機密情報の候補は見つかりませんでした。", "検出した {0} 箇所をマスクしますか？共有前に確認してください。", "{0} 箇所をマスクしました。");
            OcrText(result["ko"], "텍스트 복사", "민감 정보 자동 가리기", "{0}개 단어에서 인식한 텍스트를 복사했습니다.", "민감 정보 후보를 찾지 못했습니다.", "감지된 {0}개 영역을 가릴까요? 공유하기 전에 결과를 확인하세요.", "{0}개 영역을 가렸습니다.");
            OcrText(result["pt-BR"], "Copiar texto", "Ocultar dados automaticamente", "Texto de {0} palavras copiado.", "Nenhum dado sensível provável foi encontrado.", "Ocultar {0} regiões sensíveis detectadas? Revise antes de compartilhar.", "{0} regiões ocultadas.");
            OcrText(result["ru"], "Копировать текст", "Автоматически скрыть данные", "Скопирован текст из {0} слов.", "Вероятные конфиденциальные данные не найдены.", "Скрыть {0} найденных областей? Проверьте результат перед отправкой.", "Скрыто областей: {0}.");
            // Each call passes four texts in the order open, save, saved notice and loaded notice,
            // and none of them takes a format argument.
            ProjectText(result["en"], "Open project", "Save project", "Editable project saved.", "Editable project loaded.");
            ProjectText(result["zh-CN"], "打开项目", "保存项目", "可编辑项目已保存。", "可编辑项目已载入。");
            ProjectText(result["zh-TW"], "開啟專案", "儲存專案", "可編輯專案已儲存。", "可編輯專案已載入。");
            ProjectText(result["de"], "Projekt öffnen", "Projekt speichern", "Bearbeitbares Projekt gespeichert.", "Bearbeitbares Projekt geladen.");
            ProjectText(result["es"], "Abrir proyecto", "Guardar proyecto", "Proyecto editable guardado.", "Proyecto editable cargado.");
            ProjectText(result["fr"], "Ouvrir le projet", "Enregistrer le projet", "Projet modifiable enregistré.", "Projet modifiable chargé.");
            ProjectText(result["ja"], "プロジェクトを開く", "プロジェクトを保存", "編集可能なプロジェクトを保存しました。", "編集可能なプロジェクトを読み込みました。");
            ProjectText(result["ko"], "프로젝트 열기", "프로젝트 저장", "편집 가능한 프로젝트를 저장했습니다.", "편집 가능한 프로젝트를 불러왔습니다.");
            ProjectText(result["pt-BR"], "Abrir projeto", "Salvar projeto", "Projeto editável salvo.", "Projeto editável carregado.");
            ProjectText(result["ru"], "Открыть проект", "Сохранить проект", "Редактируемый проект сохранён.", "Редактируемый проект загружен.");
            // Only the third text, codes_copied, contains {0}, and it is filled with the number of
            // codes copied; no_codes is a plain message.
            CodeText(result["en"], "Scan QR/barcodes", "No QR code or supported barcode was found.", "Copied {0} detected codes.");
            CodeText(result["zh-CN"], "扫描二维码/条码", "未发现二维码或支持的条码。", "已复制检测到的 {0} 个码。");
            CodeText(result["zh-TW"], "掃描 QR Code/條碼", "未發現 QR Code 或支援的條碼。", "已複製偵測到的 {0} 個碼。");
            CodeText(result["de"], "QR-/Barcodes scannen", "Kein unterstützter Code gefunden.", "{0} erkannte Codes kopiert.");
            CodeText(result["es"], "Escanear QR/códigos", "No se encontró ningún código compatible.", "Se copiaron {0} códigos detectados.");
            CodeText(result["fr"], "Lire QR/codes-barres", "Aucun code pris en charge détecté.", "{0} codes détectés copiés.");
            CodeText(result["ja"], "QR/バーコードを読み取る", "対応するコードは見つかりませんでした。", "検出した {0} 件をコピーしました。");
            CodeText(result["ko"], "QR/바코드 스캔", "지원되는 코드를 찾지 못했습니다.", "감지된 코드 {0}개를 복사했습니다.");
            CodeText(result["pt-BR"], "Ler QR/códigos", "Nenhum código compatível foi encontrado.", "{0} códigos detectados copiados.");
            CodeText(result["ru"], "Сканировать QR/штрихкоды", "Поддерживаемые коды не найдены.", "Скопировано кодов: {0}.");
            // This has the same four-part shape as ProjectText but writes the *_profile keys, so
            // the two groups never overwrite each other.
            ProfileText(result["en"], "Save workflow", "Load workflow", "Workflow saved.", "Workflow loaded.");
            ProfileText(result["zh-CN"], "保存工作流", "载入工作流", "工作流已保存。", "工作流已载入。");
            ProfileText(result["zh-TW"], "儲存工作流程", "載入工作流程", "工作流程已儲存。", "工作流程已載入。");
            ProfileText(result["de"], "Arbeitsablauf speichern", "Arbeitsablauf laden", "Arbeitsablauf gespeichert.", "Arbeitsablauf geladen.");
            ProfileText(result["es"], "Guardar flujo", "Cargar flujo", "Flujo guardado.", "Flujo cargado.");
            ProfileText(result["fr"], "Enregistrer le flux", "Charger le flux", "Flux enregistré.", "Flux chargé.");
            ProfileText(result["ja"], "ワークフローを保存", "ワークフローを読み込む", "ワークフローを保存しました。", "ワークフローを読み込みました。");
            ProfileText(result["ko"], "워크플로 저장", "워크플로 불러오기", "워크플로를 저장했습니다.", "워크플로를 불러왔습니다.");
            ProfileText(result["pt-BR"], "Salvar fluxo", "Carregar fluxo", "Fluxo salvo.", "Fluxo carregado.");
            ProfileText(result["ru"], "Сохранить процесс", "Загрузить процесс", "Процесс сохранён.", "Процесс загружен.");
            // The first argument is the label stored as "audio_source"; the other three are the
            // choices stored as audio_none, audio_system and audio_microphone.
            AudioText(result["en"], "MP4 audio", "No audio", "System audio", "Microphone");
            AudioText(result["zh-CN"], "MP4 音频", "无音频", "系统声音", "麦克风");
            AudioText(result["zh-TW"], "MP4 音訊", "無音訊", "系統音訊", "麥克風");
            AudioText(result["de"], "MP4-Audio", "Kein Audio", "Systemaudio", "Mikrofon");
            AudioText(result["es"], "Audio MP4", "Sin audio", "Audio del sistema", "Micrófono");
            AudioText(result["fr"], "Audio MP4", "Sans audio", "Audio système", "Microphone");
            AudioText(result["ja"], "MP4 音声", "音声なし", "システム音声", "マイク");
            AudioText(result["ko"], "MP4 오디오", "오디오 없음", "시스템 오디오", "마이크");
            AudioText(result["pt-BR"], "Áudio MP4", "Sem áudio", "Áudio do sistema", "Microfone");
            AudioText(result["ru"], "Звук MP4", "Без звука", "Системный звук", "Микрофон");
            // These are ten indexer assignments on one line, one per language, each with {0} for a
            // count. For example, "Show {0} more" formatted with 5 gives "Show 5 more".
            result["en"]["show_more"]="Show {0} more";result["zh-CN"]["show_more"]="再显示 {0} 项";result["zh-TW"]["show_more"]="再顯示 {0} 項";result["de"]["show_more"]="Weitere {0} anzeigen";result["es"]["show_more"]="Mostrar {0} más";result["fr"]["show_more"]="Afficher {0} de plus";result["ja"]["show_more"]="さらに {0} 件表示";result["ko"]["show_more"]="{0}개 더 보기";result["pt-BR"]["show_more"]="Mostrar mais {0}";result["ru"]["show_more"]="Показать ещё: {0}";
            // None of the keys added by the helpers and direct assignments above also appears in a
            // ParseTable string, so no parsed text is replaced. From here on, the tables are only
            // read, by T.
            return result;
        }
        /// <summary>
        /// Writes into the table it is given and returns nothing, so the caller's dictionary
        /// changes in place. The indexer adds a missing key or replaces an existing one without
        /// throwing. These four keys match ones the English and Simplified Chinese strings already
        /// contain, so calling it on those tables would replace their parsed texts.
        /// </summary>
        private static void RecordingText(Dictionary<string,string> d,string scrolling,string record,string recording,string stitching){d["scrolling"]=scrolling;d["record_gif"]=record;d["recording"]=recording;d["stitching"]=stitching;}
        /// <summary>
        /// Writes six keys in parameter order: preset, custom, quick_copy, documentation,
        /// private_edit and archive. The call sites rely on this order to put each label under the
        /// right key.
        /// </summary>
        private static void PresetText(Dictionary<string,string> d,string preset,string custom,string quick,string documentation,string privateEdit,string archive){d["preset"]=preset;d["custom"]=custom;d["quick_copy"]=quick;d["documentation"]=documentation;d["private_edit"]=privateEdit;d["archive"]=archive;}
        private static void CanvasText(Dictionary<string,string> d,string canvas,string color,string drawingColor,string lineWidth,string restart){d["canvas"]=canvas;d["color"]=color;d["drawing_color"]=drawingColor;d["line_width"]=lineWidth;d["restart_language"]=restart;}
        private static void Mp4Text(Dictionary<string,string> d,string recordMp4){d["record_mp4"]=recordMp4;}
        private static void OptionText(Dictionary<string,string> d,string duration,string frameRate,string scrollFrames){d["duration"]=duration;d["frame_rate"]=frameRate;d["scroll_frames"]=scrollFrames;}
        private static void ToolText(Dictionary<string,string> d,string redact,string picker,string measure){d["redact"]=redact;d["picker"]=picker;d["measure"]=measure;}
        /// <summary>
        /// The third parameter goes to "disabled", a generic key name. Any other group writing
        /// "disabled" into the same table would replace or be replaced by this text, depending on
        /// which runs later.
        /// </summary>
        private static void HotkeyText(Dictionary<string,string> d,string regionHotkey,string activeHotkey,string disabled,string conflict){d["region_hotkey"]=regionHotkey;d["active_hotkey"]=activeHotkey;d["disabled"]=disabled;d["hotkey_conflict"]=conflict;}
        /// <summary>
        /// The text for the parameter "count" is stored under "redacted_count" and "none" under
        /// "no_sensitive", so the parameter names do not match the keys T is asked for.
        /// </summary>
        private static void OcrText(Dictionary<string,string> d,string copyText,string autoRedact,string copied,string none,string confirm,string count){d["copy_text"]=copyText;d["auto_redact"]=autoRedact;d["text_copied"]=copied;d["no_sensitive"]=none;d["redact_confirm"]=confirm;d["redacted_count"]=count;}
        private static void ProjectText(Dictionary<string,string> d,string open,string save,string saved,string loaded){d["open_project"]=open;d["save_project"]=save;d["project_saved"]=saved;d["project_loaded"]=loaded;}
        private static void CodeText(Dictionary<string,string> d,string scan,string none,string copied){d["scan_codes"]=scan;d["no_codes"]=none;d["codes_copied"]=copied;}
        private static void ProfileText(Dictionary<string,string> d,string save,string load,string saved,string loaded){d["save_profile"]=save;d["load_profile"]=load;d["profile_saved"]=saved;d["profile_loaded"]=loaded;}
        private static void AudioText(Dictionary<string,string> d,string label,string none,string system,string microphone){d["audio_source"]=label;d["audio_none"]=none;d["audio_system"]=system;d["audio_microphone"]=microphone;}
        /// <summary>
        /// Turns "k1|t1|k2|t2" into a dictionary by pairing each even-indexed part with the one
        /// after it, and a repeated key keeps its last text. Keys and texts are not trimmed, so a
        /// space next to a '|' becomes part of the key or text, and T would then need that exact
        /// spelling.
        /// </summary>
        private static Dictionary<string, string> ParseTable(string flat)
        {
            // Split keeps empty parts, so "a||b|2" maps a to an empty string and b to "2". An
            // empty input yields one empty part and therefore no pairs.
            string[] parts = flat.Split(new char[]{'|'});var result = new Dictionary<string, string>();
            // The i + 1 < parts.Length test stops before a part that has no partner. For example,
            // "a|1|b" splits into three parts: i = 0 stores a → "1", then i = 2 fails the test,
            // and "b" is dropped instead of causing an index error.
            for (int i = 0; i + 1 < parts.Length; i += 2) result[parts[i]] = parts[i + 1];
            // Each call returns a new dictionary, so every language table is independent, and the
            // helpers in Build can add to one table without touching the others.
            return result;
        }
    }
}
