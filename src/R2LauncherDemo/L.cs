/*
 * Supplies the fixed interface text and the font to draw it with, both chosen by the shared static
 * Lang index. S looks a key up in the table T and returns the column for the current language. Its
 * params overload passes that pattern to string.Format, so each language keeps its own word order.
 * F builds GDI+ fonts on first request and keeps them in a dictionary keyed by language, size and
 * weight. FixedF borrows F for another language by swapping Lang for the length of the call.
 * Because S and F read Lang at every call, a new value takes effect on the next lookup with no
 * reload step.
 */
using System.Collections.Generic;
using System.Drawing;

namespace R2LauncherDemo {
    // 界面文字多语言。
    // 三语言文字的委派：界面上一切固定文字都去这里取，切换语言就立刻改显示。
    // 默认语言是中文（序号 0）。
    // 动态文字（进度、结果、URL 判断）要在用的时候取一次现在的语言，不能缓存成启动时的值。
    internal static class L {
        // 语言序号：0 中文 / 1 韩语 / 2 俄语。顺序跟 Codes / Names / 下面表里的词条一致。
        public static int Lang;
        /// <summary>
        /// Codes and Names have three entries each. They match the three Faces and the three
        /// columns written in each T row. Adding a language means extending all four in the same
        /// position; otherwise F and S index past the end of whichever array was left short.
        /// Nothing in this class reads Codes or Names; they are exposed for callers.
        /// </summary>
        public static readonly string[] Codes = new string[] { "zh", "ko", "ru" };
        /// <summary>
        /// Each name is written in its own script, so a language list reads correctly whatever Lang
        /// currently is. FixedF gives a caller the matching face for each entry.
        /// </summary>
        public static readonly string[] Names = new string[] { "中文", "한국어", "Русский" };

        // 每种语言的字体面：中文 Microsoft YaHei UI，韩语 Malgun Gothic，俄语 Segoe UI。
        private static readonly string[] Faces = new string[] { "Microsoft YaHei UI", "Malgun Gothic", "Segoe UI" };
        /// <summary>
        /// F adds entries and nothing in this class removes them. Each distinct language, size and
        /// weight combination therefore creates exactly one Font that stays alive for the rest of
        /// the process. The count grows with the number of different combinations requested, not
        /// with how often the UI paints. Callers share these instances, so disposing a font
        /// returned by F or FixedF would break every later draw that is handed the same object.
        /// </summary>
        private static readonly Dictionary<string, Font> cache = new Dictionary<string, Font>();

        // 当前语言下的字体。相同的 大小+字重 复用同一个实例（每次 WM_PAINT 都会取，不能每次 new）。
        public static Font F(float size, bool bold = false) {
            // The key joins the three inputs as text. For example, Lang 1, size 10.5f and bold
            // true give "1|10.5|True". Lang must be part of the key: without it, switching from
            // Chinese to Korean would keep returning the Microsoft YaHei UI font already cached
            // for that size. The float becomes text through the current culture, which changes
            // nothing here because every key in one process is built the same way.
            string k = Lang + "|" + size + "|" + bold;
            Font f;
            // A hit returns the stored instance without touching GDI+. Only a miss reaches the
            // constructor below, so repeated paints at one size cost a single dictionary lookup.
            if (!cache.TryGetValue(k, out f)) {
                // Faces[Lang] picks the family for the current language, so a Lang outside 0 to 2
                // throws IndexOutOfRangeException here, before anything is cached.
                // GraphicsUnit.Point makes size a point size, the same unit the two-argument Font
                // constructor uses. A size of zero or less makes the Font constructor throw
                // ArgumentException, which leaves the cache unchanged.
                f = new Font(Faces[Lang], size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
                // The font is stored before returning, so the next call with the same three values
                // is a hit. On this path the key is known to be absent, so the indexer simply adds
                // it.
                cache[k] = f;
            }
            return f;
        }
        // 指定语言的字体，不动当前语言。
        public static Font FixedF(int lang, float size, bool bold = false) {
            // The current selection is saved so the swap below is invisible to later F and S
            // calls. For example, with Lang 0, FixedF(2, 9f) sets Lang to 2, F builds key
            // "2|9|False" with Segoe UI, Lang goes back to 0, and that font is returned. A later
            // F(9f) then looks up "0|9|False" and gets a different instance.
            int was = Lang;
            // F reads Lang both to build the key and to pick the face, so setting Lang here is
            // what routes the lookup. The result lands in the same cache as ordinary F calls.
            // After the user switches to Russian, F(9f) returns this very instance. The lang
            // argument must also be 0 to 2, for the same indexing reason as in F.
            Lang = lang;
            Font f = F(size, bold);
            // Lang is restored before returning. Otherwise the rest of the interface, which reads
            // Lang on every S and F call, would start showing text and fonts in the borrowed
            // language.
            Lang = was;
            return f;
        }

        // 取词条。表里没有这一条时原样返回 key。
        public static string S(string key) {
            // T is filled by the type initializer together with the other static fields, before
            // any member of L is first used. A duplicate key in its initializer makes Dictionary
            // throw there, and every later use of L then fails with TypeInitializationException.
            // Each row must hold a string for every language index in the 中文, 韩语, 俄语 order.
            string[] row;
            // TryGetValue uses the dictionary's default string comparer, which is ordinal and
            // case-sensitive, so "Brand" misses the "brand" row. A null key throws
            // ArgumentNullException here rather than being returned as-is.
            if (!T.TryGetValue(key, out row)) {
                // Returning the key keeps an unknown or mistyped key visible as its raw name
                // instead of throwing. For example, S("btnStrat") shows "btnStrat". Such gaps
                // surface only by looking at the screen.
                return key;
            }
            // The column is chosen at each call, so text copied from here into a field stays in
            // the language of that moment. With Lang 1, "btnStart" gives "게임 시작". This overload
            // never calls string.Format, so a placeholder such as {0} comes back literally.
            // Entries read only through this overload need no brace escaping; entries read through
            // the params overload must write a literal brace as {{ or }}.
            return row[Lang];
        }
        // 带占位符的词条（{0} {1}）。各语言的词序可以不同，所以不能在代码里拼句子。
        public static string S(string key, params object[] args) {
            // The pattern comes from S(key), so the language is fixed before formatting and the
            // arguments land where that language's sentence puts them. S("versionUp", "1.0",
            // "1.1") with Lang 0 gives "客户端版本 1.0 → 1.1". S("mbs", 3.46) gives "3.5 MB/s" because
            // of the 0.0 format. S("minsec", 2, 5) with Lang 2 gives "2 мин 5 с". Number
            // formatting follows the current culture, not Lang. Too few arguments for the highest
            // placeholder index throws FormatException, and extra arguments are ignored. A missing
            // key becomes the format string itself.
            return string.Format(S(key), args);
        }

        // key -> { 中文, 韩语, 俄语 }
        private static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]> {
            { "brand", new string[] { "启动器", "런처", "Лаунчер" } },
            { "demoTag", new string[] { "界面演示", "UI 데모", "демо интерфейса" } },
            { "demo", new string[] { "演示", "데모", "Демо" } },
            { "serverOk", new string[] { "服务器运行中", "서버 정상 운영 중", "Сервер работает" } },
            { "serverMaint", new string[] { "服务器维护中", "서버 점검 중", "Технические работы" } },
            { "serverUnknown", new string[] { "服务器状态未知", "서버 상태 알 수 없음", "Статус сервера неизвестен" } },
            { "version", new string[] { "客户端版本 {0}", "클라이언트 버전 {0}", "Версия клиента {0}" } },
            { "versionUp", new string[] { "客户端版本 {0} → {1}", "클라이언트 버전 {0} → {1}", "Версия клиента {0} → {1}" } },
            { "account", new string[] { "账号", "계정", "Логин" } },
            { "password", new string[] { "密码", "비밀번호", "Пароль" } },
            { "accountHint", new string[] { "请输入账号", "계정을 입력하세요", "Введите логин" } },
            { "passwordHint", new string[] { "请输入密码", "비밀번호를 입력하세요", "Введите пароль" } },
            { "remember", new string[] { "记住账号", "계정 기억하기", "Запомнить логин" } },
            { "pwdSaved", new string[] { "已存密码", "비밀번호 저장됨", "пароль сохранён" } },
            { "noSaved", new string[] { "还没有保存的账号", "저장된 계정이 없습니다", "Нет сохранённых логинов" } },
            { "accRemoved", new string[] { "已删除保存的账号 {0}", "저장된 계정 {0} 삭제됨", "Логин {0} удалён из списка" } },
            { "rememberPwd", new string[] { "记住密码", "비밀번호 기억하기", "Запомнить пароль" } },
            { "forgot", new string[] { "忘记密码", "비밀번호 찾기", "Забыли пароль?" } },
            { "register", new string[] { "注册", "회원가입", "Регистрация" } },
            { "nodes", new string[] { "线路选择", "접속 경로", "Выбор узла" } },
            { "retest", new string[] { "重新测速", "다시 측정", "Проверить" } },
            { "auto", new string[] { "自动选择最快线路", "가장 빠른 경로 자동 선택", "Автовыбор самого быстрого" } },
            { "nodeHK", new string[] { "香港", "홍콩", "Гонконг" } },
            { "nodeTYO", new string[] { "东京", "도쿄", "Токио" } },
            { "nodeSGP", new string[] { "新加坡", "싱가포르", "Сингапур" } },
            { "nodeMSK", new string[] { "莫斯科", "모스크바", "Москва" } },
            { "tagMain", new string[] { "主入口", "메인", "основной" } },
            { "tagSpare", new string[] { "备用", "예비", "резерв" } },
            { "testing", new string[] { "测速中", "측정 중", "проверка" } },
            { "timeout", new string[] { "超时", "시간 초과", "нет ответа" } },
            { "pickAuto", new string[] { "自动：{0}  {1} ms", "자동: {0}  {1} ms", "Авто: {0}  {1} мс" } },
            { "pickManual", new string[] { "手动：{0}  {1} ms", "수동: {0}  {1} ms", "Вручную: {0}  {1} мс" } },
            { "pickFallback", new string[] { "地区线路不可用，已切换到主入口", "지역 경로 불가, 메인 경로로 전환", "Региональные узлы недоступны — основной" } },
            { "pickNone", new string[] { "没有可用线路", "사용 가능한 경로 없음", "Нет доступных узлов" } },
            { "pickWait", new string[] { "正在测量各线路延迟…", "경로별 지연 시간 측정 중…", "Измеряем задержку узлов…" } },
            { "ms", new string[] { "{0} ms", "{0} ms", "{0} мс" } },
            { "notice", new string[] { "公告", "공지사항", "Новости" } },
            { "more", new string[] { "更多 ›", "더보기 ›", "Все ›" } },
            { "tagMaint", new string[] { "维护", "점검", "Работы" } },
            { "tagUpdate", new string[] { "更新", "업데이트", "Патч" } },
            { "tagEvent", new string[] { "活动", "이벤트", "Событие" } },
            { "tagInfo", new string[] { "公告", "안내", "Важно" } },
            { "n1", new string[] { "12月1日例行维护说明", "12월 1일 정기 점검 안내", "Плановые работы 1 декабря" } },
            { "n2", new string[] { "新版本补丁说明", "신규 패치 노트", "Описание нового патча" } },
            { "n3", new string[] { "开服庆典活动开启", "오픈 기념 이벤트 시작", "Праздник открытия сервера" } },
            { "n4", new string[] { "账号安全提醒", "계정 보안 안내", "Как защитить аккаунт" } },
            { "stChecking", new string[] { "正在检查版本…", "버전 확인 중…", "Проверка версии…" } },
            { "stDownloading", new string[] { "正在下载更新", "업데이트 다운로드 중", "Загрузка обновления" } },
            { "stVerifying", new string[] { "正在校验文件", "파일 검사 중", "Проверка файлов" } },
            { "stReady", new string[] { "已是最新版本，可以开始游戏", "최신 버전입니다. 게임을 시작할 수 있습니다", "Установлена последняя версия. Можно играть" } },
            { "stMaint", new string[] { "服务器维护中，预计 {0} 结束", "서버 점검 중입니다. {0} 종료 예정", "Идут технические работы до ~{0}" } },
            { "stMaintSub", new string[] { "维护期间可以先更新客户端，维护结束后即可进入游戏。", "점검 중에도 업데이트는 가능하며, 점검이 끝나면 접속할 수 있습니다.", "Обновиться можно уже сейчас, войти — после окончания работ." } },
            { "stNodesDown", new string[] { "无法连接任何线路（包括主入口）", "모든 경로에 연결할 수 없습니다 (메인 포함)", "Нет связи ни с одним узлом, включая основной" } },
            { "stNodesDownSub", new string[] { "请检查网络或防火墙后点“重试”。", "네트워크 또는 방화벽을 확인한 후 ‘다시 시도’를 누르세요.", "Проверьте сеть или брандмауэр и нажмите «Повторить»." } },
            { "stFailed", new string[] { "更新失败：{0} 校验不一致", "업데이트 실패: {0} 검사 불일치", "Ошибка обновления: {0} не прошёл проверку" } },
            { "stFailedSub", new string[] { "已自动重试 3 次并换过下载镜像。可以点“重试”，或到官网下载完整客户端。", "3회 자동 재시도 및 미러 변경을 했습니다. ‘다시 시도’ 또는 홈페이지에서 전체 클라이언트를 받으세요.", "3 попытки и смена зеркала не помогли. Нажмите «Повторить» или скачайте полный клиент с сайта." } },
            { "stLaunching", new string[] { "正在启动游戏…", "게임 실행 중…", "Запуск игры…" } },
            { "stFallback", new string[] { "地区线路全部超时，已自动改用主入口", "지역 경로가 모두 응답이 없어 메인 경로로 전환했습니다", "Региональные узлы не отвечают — выбран основной вход" } },
            { "file", new string[] { "当前文件", "현재 파일", "Файл" } },
            { "speed", new string[] { "速度", "속도", "Скорость" } },
            { "remain", new string[] { "剩余", "남은 시간", "Осталось" } },
            { "files", new string[] { "{0}/{1} 个文件", "{0}/{1}개 파일", "файлов {0} из {1}" } },
            { "mbs", new string[] { "{0:0.0} MB/s", "{0:0.0} MB/s", "{0:0.0} МБ/с" } },
            { "sec", new string[] { "{0} 秒", "{0}초", "{0} с" } },
            { "minsec", new string[] { "{0} 分 {1} 秒", "{0}분 {1}초", "{0} мин {1} с" } },
            { "size", new string[] { "{0:0.0} / {1:0.0} MB", "{0:0.0} / {1:0.0} MB", "{0:0.0} / {1:0.0} МБ" } },
            { "allOk", new string[] { "全部 {0} 个文件校验通过", "{0}개 파일 검사 완료", "Все {0} файлов в порядке" } },
            { "btnStart", new string[] { "开始游戏", "게임 시작", "ИГРАТЬ" } },
            { "btnChecking", new string[] { "检查中", "확인 중", "Проверка" } },
            { "btnUpdating", new string[] { "更新中", "업데이트 중", "Обновление" } },
            { "btnRetry", new string[] { "重试", "다시 시도", "Повторить" } },
            { "btnMaint", new string[] { "维护中", "점검 중", "Техработы" } },
            { "btnLaunching", new string[] { "启动中", "실행 중", "Запуск" } },
            { "needLogin", new string[] { "请先输入账号和密码", "계정과 비밀번호를 입력하세요", "Введите логин и пароль" } },
            { "demoLaunched", new string[] { "演示模式：不会真的启动游戏", "데모 모드: 실제로 게임을 실행하지 않습니다", "Демо-режим: игра не запускается" } },
            { "linkDemo", new string[] { "演示：正式版会打开网站对应页面", "데모: 정식 버전에서는 홈페이지가 열립니다", "Демо: в релизе откроется страница сайта" } },
            { "heroTitle", new string[] { "传说再启", "전설의 귀환", "Возвращение легенды" } },
            { "heroSlogan", new string[] { "集结你的公会，在攻城战中夺下属于你的城堡", "길드를 모아 공성전에서 성을 차지하세요", "Соберите гильдию и возьмите замок в осаде" } },
            { "heroSub", new string[] { "标题与美术均为占位", "제목·아트는 임시", "Заголовок и арт — временные" } },
            { "stNoClient", new string[] { "未找到游戏客户端，点“安装游戏”自动下载", "게임 클라이언트가 없습니다. ‘게임 설치’를 누르면 자동으로 받습니다", "Клиент не найден — нажмите «Установить» для загрузки" } },
            { "stNoClientSub", new string[] { "安装位置 {0}  ·  需要约 {1} GB 可用空间（当前剩余 {2} GB）", "설치 위치 {0}  ·  약 {1}GB 필요 (남은 공간 {2}GB)", "Папка {0}  ·  нужно ~{1} ГБ (свободно {2} ГБ)" } },
            { "change", new string[] { "更改位置", "위치 변경", "Изменить" } },
            { "dirDemo", new string[] { "演示：正式版会弹出选择文件夹的窗口", "데모: 정식 버전에서는 폴더 선택 창이 열립니다", "Демо: в релизе откроется выбор папки" } },
            { "btnInstall", new string[] { "安装游戏", "게임 설치", "УСТАНОВИТЬ" } },
            { "btnDownloading", new string[] { "下载中", "다운로드 중", "Загрузка" } },
            { "btnExtracting", new string[] { "解压中", "압축 해제 중", "Распаковка" } },
            { "stInstallDl", new string[] { "正在下载游戏客户端", "게임 클라이언트 다운로드 중", "Загрузка клиента игры" } },
            { "stPaused", new string[] { "下载已暂停", "다운로드 일시정지됨", "Загрузка приостановлена" } },
            { "stExtracting", new string[] { "正在解压游戏文件", "게임 파일 압축 해제 중", "Распаковка файлов игры" } },
            { "installDone", new string[] { "安装完成，正在检查更新", "설치 완료, 업데이트 확인 중", "Установлено, проверяем обновления" } },
            { "notInstalled", new string[] { "客户端未安装", "클라이언트 미설치", "Клиент не установлен" } },
            { "part", new string[] { "分卷 {0}/{1}", "분할 {0}/{1}", "Часть {0} из {1}" } },
            { "source", new string[] { "下载源", "다운로드 서버", "Источник" } },
            { "gb", new string[] { "{0:0.00} / {1:0.0} GB", "{0:0.00} / {1:0.0} GB", "{0:0.00} / {1:0.0} ГБ" } },
            { "pause", new string[] { "暂停", "일시정지", "Пауза" } },
            { "resume", new string[] { "继续", "계속", "Продолжить" } },
            { "srcR2", new string[] { "海外 CDN", "해외 CDN", "CDN" } },
            { "srcGD", new string[] { "谷歌网盘", "구글 드라이브", "Google Диск" } },
            { "srcCN", new string[] { "国内网盘", "중국 클라우드", "Облако (Китай)" } },
            { "srcMirror", new string[] { "官方镜像", "공식 미러", "Наше зеркало" } },
            { "srcSwitched", new string[] { "{0} 连接失败，已自动切换到 {1}，进度保留", "{0} 연결 실패, {1}(으)로 자동 전환 (진행 유지)", "{0} недоступен — переключились на {1}, прогресс сохранён" } },
            { "mInstall", new string[] { "首次安装（没装客户端）", "첫 설치 (클라이언트 없음)", "Первая установка (нет клиента)" } },
            { "setTitle", new string[] { "设置", "설정", "Настройки" } },
            { "setDir", new string[] { "游戏安装位置", "게임 설치 위치", "Папка игры" } },
            { "setAfter", new string[] { "启动游戏后", "게임 실행 후", "После запуска игры" } },
            { "setMinimize", new string[] { "最小化启动器", "런처 최소화", "Свернуть лаунчер" } },
            { "setClose", new string[] { "关闭启动器", "런처 닫기", "Закрыть лаунчер" } },
            { "setSpeed", new string[] { "下载限速", "다운로드 속도 제한", "Ограничение скорости" } },
            { "setNoLimit", new string[] { "不限速", "제한 없음", "Без ограничения" } },
            { "setTools", new string[] { "游戏工具", "게임 도구", "Инструменты" } },
            { "setOption", new string[] { "画面与声音设置", "그래픽·사운드 설정", "Графика и звук" } },
            { "setRepair", new string[] { "检查并修复客户端", "클라이언트 검사·복구", "Проверить и починить" } },
            { "setOptionDemo", new string[] { "演示：正式版会打开游戏自带的设置工具（R2Option）", "데모: 정식 버전에서는 게임 설정 도구(R2Option)가 열립니다", "Демо: в релизе откроется R2Option" } },
            { "setRepairNote", new string[] { "保存后会逐个校验全部客户端文件，坏的自动重新下载", "저장하면 모든 파일을 검사하고 손상된 파일은 다시 받습니다", "После сохранения все файлы будут проверены, повреждённые — скачаны заново" } },
            { "setSave", new string[] { "保存", "저장", "Сохранить" } },
            { "setCancel", new string[] { "取消", "취소", "Отмена" } },
            { "setSaved", new string[] { "设置已保存（演示版只保存在内存里）", "설정 저장됨 (데모는 메모리에만 저장)", "Сохранено (в демо — только в памяти)" } },
            { "stScanning", new string[] { "正在校验客户端文件", "클라이언트 파일 검사 중", "Проверка файлов клиента" } },
            { "errDownload", new string[] { "下载失败：{0}（所有下载源都拿不到）", "다운로드 실패: {0} (모든 다운로드 서버에서 받을 수 없음)", "Ошибка загрузки: {0} (недоступно во всех источниках)" } },
            { "liveTag", new string[] { "测试版", "테스트", "тест" } },
            { "errConfig", new string[] { "拉取启动器配置失败（网络不通或签名不对）", "런처 설정을 가져오지 못했습니다 (네트워크 또는 서명 오류)", "Не удалось получить настройки лаунчера" } },
            { "errManifest", new string[] { "拉取版本清单失败", "버전 목록을 가져오지 못했습니다", "Не удалось получить список файлов" } },
            { "errRunning", new string[] { "游戏正在运行，请先关闭游戏再更新", "게임이 실행 중입니다. 종료 후 업데이트하세요", "Игра запущена — закройте её для обновления" } },
            { "stFailedLive", new string[] { "更新失败：{0}", "업데이트 실패: {0}", "Ошибка обновления: {0}" } },
            { "badChars", new string[] { "账号里不能有 | 或 :，密码里不能有 |", "계정에 | : , 비밀번호에 | 를 쓸 수 없습니다", "В логине нельзя | и :, в пароле — |" } },
            { "chkBannerFail", new string[] { "发现 {0} 个问题，游戏可能无法运行", "문제 {0}개 발견 — 게임이 실행되지 않을 수 있습니다", "Найдено проблем: {0} — игра может не запуститься" } },
            { "chkBannerWarn", new string[] { "有 {0} 条提示，可以进游戏，建议看一下", "안내 {0}개 — 게임은 가능하지만 확인을 권장합니다", "Предупреждений: {0} — играть можно, но лучше проверить" } },
            { "chkView", new string[] { "查看并修复", "확인 및 복구", "Подробнее" } },
            { "chkDialogTitle", new string[] { "运行环境自检", "실행 환경 점검", "Проверка системы" } },
            { "chkRerun", new string[] { "重新检查", "다시 점검", "Проверить снова" } },
            { "chkDiag", new string[] { "一键诊断", "진단 파일 만들기", "Файл диагностики" } },
            { "chkDiagDone", new string[] { "诊断文件已保存到桌面：{0}。发给 GM 即可，里面没有账号和密码。", "진단 파일을 바탕화면에 저장했습니다: {0}. GM에게 보내 주세요. 계정과 비밀번호는 들어 있지 않습니다.", "Файл сохранён на рабочем столе: {0}. Отправьте его GM — логина и пароля в нём нет." } },
            { "chkClose", new string[] { "关闭", "닫기", "Закрыть" } },
            { "chkInstall", new string[] { "安装", "설치", "Установить" } },
            { "chkInstallConfirm", new string[] { "将从微软官网下载并安装「{0}」（约 {1} MB）。\n\n安装时 Windows 会弹出\"是否允许此应用对你的设备进行更改\"的管理员确认框，请点\"是\"。\n安装包会先校验微软签名，校验不通过就不会运行。\n\n现在安装吗？", "마이크로소프트 공식 사이트에서 「{0}」(약 {1}MB)를 받아 설치합니다.\n\n설치할 때 Windows 관리자 확인 창이 뜨면 \"예\"를 눌러 주세요.\n설치 파일은 먼저 마이크로소프트 서명을 확인하며, 확인되지 않으면 실행하지 않습니다.\n\n지금 설치할까요?", "Будет загружен и установлен «{0}» (около {1} МБ) с официального сайта Microsoft.\n\nWindows покажет запрос прав администратора — нажмите «Да».\nПеред запуском проверяется подпись Microsoft; без неё установщик не запустится.\n\nУстановить сейчас?" } },
            { "chkDownloading", new string[] { "正在从微软官网下载 {0}…", "마이크로소프트 공식 사이트에서 {0} 다운로드 중…", "Загрузка {0} с сайта Microsoft…" } },
            { "chkInstalling", new string[] { "正在安装 {0}，请在弹出的管理员确认框里点\"是\"…", "{0} 설치 중 — 관리자 확인 창에서 \"예\"를 눌러 주세요…", "Установка {0} — подтвердите запрос администратора…" } },
            { "chkVerifyFail", new string[] { "下载的安装包没有通过微软签名校验，已删除，没有运行。请稍后再试，或到微软官网手动下载。", "받은 설치 파일이 마이크로소프트 서명 확인을 통과하지 못해 삭제했으며 실행하지 않았습니다. 잠시 후 다시 시도하거나 마이크로소프트 사이트에서 직접 받으세요.", "Установщик не прошёл проверку подписи Microsoft и удалён без запуска. Повторите позже или скачайте вручную с сайта Microsoft." } },
            { "chkInstalled", new string[] { "安装完成，正在重新检查…", "설치 완료 — 다시 점검하는 중…", "Установлено, проверяем снова…" } },
            { "chkInstallFailed", new string[] { "安装没有完成（{0}）。可以到微软官网手动下载安装。", "설치가 완료되지 않았습니다({0}). 마이크로소프트 사이트에서 직접 설치할 수 있습니다.", "Установка не завершена ({0}). Можно установить вручную с сайта Microsoft." } },
            { "chkInstallCancelled", new string[] { "已取消（管理员确认框里点了\"否\"）。", "취소했습니다(관리자 확인 창에서 \"아니요\"를 선택).", "Отменено (в запросе администратора выбрано «Нет»)." } },
            { "chkRunning", new string[] { "正在检查…", "점검 중…", "Проверяем…" } },
            { "chkAllOk", new string[] { "全部检查通过", "모든 점검 통과", "Все проверки пройдены" } },
            { "chkAllOkd", new string[] { "系统、运行库、安装位置、磁盘空间都没有问题。如果游戏还是打不开，点\"一键诊断\"把文件发给 GM。", "시스템, 런타임, 설치 위치, 디스크 공간 모두 문제없습니다. 그래도 게임이 열리지 않으면 \"진단 파일 만들기\"로 만든 파일을 GM에게 보내 주세요.", "Система, библиотеки, папка установки и место на диске в порядке. Если игра всё равно не запускается, создайте файл диагностики и отправьте GM." } },
            { "chkMore", new string[] { "还有 {0} 条，请先处理上面的问题后点\"重新检查\"。", "{0}개가 더 있습니다. 위 문제를 먼저 해결한 뒤 \"다시 점검\"을 누르세요.", "Ещё {0}. Сначала исправьте проблемы выше и нажмите «Проверить снова»." } },
            { "btnBlocked", new string[] { "无法启动", "실행 불가", "Запуск невозможен" } },
            { "setSelfCheck", new string[] { "运行环境自检 / 一键诊断", "실행 환경 점검 / 진단 파일", "Проверка системы / диагностика" } },
            { "mCheckFail", new string[] { "自检：有问题（无法运行）", "점검: 문제 있음(실행 불가)", "Проверка: есть проблемы" } },
            { "mCheckWarn", new string[] { "自检：有提示", "점검: 안내 있음", "Проверка: предупреждения" } },
            { "mCheckOk", new string[] { "自检：全部通过", "점검: 모두 통과", "Проверка: всё в порядке" } },
            { "rtDirectX9", new string[] { "DirectX 9 附加组件", "DirectX 9 추가 구성 요소", "компоненты DirectX 9" } },
            { "rtVc2008", new string[] { "VC++ 2008 运行库（32 位）", "VC++ 2008 런타임(32비트)", "VC++ 2008 (32-бит)" } },
            { "rtVc2010", new string[] { "VC++ 2010 运行库（32 位）", "VC++ 2010 런타임(32비트)", "VC++ 2010 (32-бит)" } },
            { "rtVc2015", new string[] { "VC++ 2015–2022 运行库（32 位）", "VC++ 2015–2022 런타임(32비트)", "VC++ 2015–2022 (32-бит)" } },
            { "chkE101", new string[] { "缺少 DirectX 9 组件", "DirectX 9 구성 요소 없음", "Нет компонентов DirectX 9" } },
            { "chkE101d", new string[] { "游戏需要 DirectX 9 附加组件（{0}），这台电脑上没有，不装的话游戏打不开。点\"安装\"从微软官网安装。", "게임에 필요한 DirectX 9 추가 구성 요소({0})가 이 PC에 없어 게임이 실행되지 않습니다. \"설치\"를 눌러 마이크로소프트에서 설치하세요.", "Игре нужны компоненты DirectX 9 ({0}), на этом ПК их нет — без них игра не запустится. Нажмите «Установить»." } },
            { "chkE102", new string[] { "缺少 VC++ 2008 运行库（32 位）", "VC++ 2008 런타임(32비트) 없음", "Нет VC++ 2008 (32-бит)" } },
            { "chkE102d", new string[] { "游戏需要微软 Visual C++ 2008 运行库的 32 位版本（{0}），这台电脑上没有。点\"安装\"从微软官网安装。", "게임에 필요한 Visual C++ 2008 런타임 32비트 버전({0})이 없습니다. \"설치\"를 눌러 설치하세요.", "Игре нужна 32-битная библиотека Visual C++ 2008 ({0}), её нет. Нажмите «Установить»." } },
            { "chkE103", new string[] { "缺少 VC++ 2010 运行库（32 位）", "VC++ 2010 런타임(32비트) 없음", "Нет VC++ 2010 (32-бит)" } },
            { "chkE103d", new string[] { "游戏需要微软 Visual C++ 2010 运行库的 32 位版本（{0}），这台电脑上没有。点\"安装\"从微软官网安装。", "게임에 필요한 Visual C++ 2010 런타임 32비트 버전({0})이 없습니다. \"설치\"를 눌러 설치하세요.", "Игре нужна 32-битная библиотека Visual C++ 2010 ({0}), её нет. Нажмите «Установить»." } },
            { "chkE104", new string[] { "缺少 VC++ 2015–2022 运行库（32 位）", "VC++ 2015–2022 런타임(32비트) 없음", "Нет VC++ 2015–2022 (32-бит)" } },
            { "chkE104d", new string[] { "游戏需要微软 Visual C++ 2015–2022 运行库的 32 位版本（{0}），这台电脑上没有。注意 64 位系统也要装 32 位版本。点\"安装\"从微软官网安装。", "게임에 필요한 Visual C++ 2015–2022 런타임 32비트 버전({0})이 없습니다. 64비트 Windows에도 32비트 버전이 필요합니다. \"설치\"를 눌러 설치하세요.", "Игре нужна 32-битная библиотека Visual C++ 2015–2022 ({0}), её нет. Даже на 64-битной Windows нужна 32-битная версия. Нажмите «Установить»." } },
            { "chkE109", new string[] { "找不到游戏要用的系统文件", "게임에 필요한 시스템 파일을 찾을 수 없음", "Не найдены системные файлы для игры" } },
            { "chkE109d", new string[] { "游戏用到的 {0} 在这台电脑上找不到，游戏可能打不开。可以先试着进游戏；如果打不开，点\"一键诊断\"把文件发给 GM。", "게임이 사용하는 {0} 파일을 찾을 수 없어 게임이 실행되지 않을 수 있습니다. 먼저 실행해 보고, 안 되면 진단 파일을 GM에게 보내 주세요.", "Не найдены файлы {0}, игра может не запуститься. Попробуйте войти; если не получится — отправьте GM файл диагностики." } },
            { "chkE201", new string[] { "系统版本太旧", "Windows 버전이 너무 오래됨", "Слишком старая версия Windows" } },
            { "chkE201d", new string[] { "检测到 {0}。游戏需要 Windows 7 或更新的系统，这台电脑无法运行。", "{0}이(가) 감지되었습니다. 게임은 Windows 7 이상에서만 실행됩니다.", "Обнаружена {0}. Игре нужна Windows 7 или новее — на этом ПК она не запустится." } },
            { "chkE202", new string[] { "系统版本较旧", "Windows 버전이 오래됨", "Устаревшая версия Windows" } },
            { "chkE202d", new string[] { "检测到 {0}。可以玩，但建议使用 Windows 10 或 11，旧系统可能出现兼容问题。", "{0}이(가) 감지되었습니다. 플레이는 가능하지만 Windows 10 또는 11을 권장합니다.", "Обнаружена {0}. Играть можно, но рекомендуем Windows 10 или 11 — на старых системах возможны сбои." } },
            { "chkE301", new string[] { "安装路径里有中文或特殊字符", "설치 경로에 한글 등 특수 문자가 있음", "В пути установки есть не-латинские символы" } },
            { "chkE301d", new string[] { "游戏装在「{0}」。路径里有非英文字符时，部分电脑上游戏可能启动失败或读不到文件。建议装到只有英文的路径，例如 D:\\Games\\R2。", "게임이 「{0}」에 설치되어 있습니다. 경로에 영문 이외의 문자가 있으면 일부 PC에서 실행되지 않을 수 있습니다. D:\\Games\\R2 같은 영문 경로를 권장합니다.", "Игра установлена в «{0}». Не-латинские символы в пути могут мешать запуску. Лучше установить в путь только из латиницы, например D:\\Games\\R2." } },
            { "chkE302", new string[] { "游戏装在 Program Files 里", "Program Files 폴더에 설치됨", "Игра установлена в Program Files" } },
            { "chkE302d", new string[] { "装在 Program Files 下时，Windows 会限制写入，更新和保存设置可能出问题。建议装到 D:\\Games\\R2 这样的位置。", "Program Files 아래에서는 Windows가 쓰기를 제한해 업데이트나 설정 저장에 문제가 생길 수 있습니다. D:\\Games\\R2 같은 위치를 권장합니다.", "В Program Files Windows ограничивает запись — могут не работать обновления и сохранение настроек. Лучше установить в D:\\Games\\R2." } },
            { "chkE303", new string[] { "没有写入权限，无法更新", "쓰기 권한이 없어 업데이트할 수 없음", "Нет прав на запись — обновление невозможно" } },
            { "chkE303d", new string[] { "启动器不能往「{0}」里写文件，所以无法更新游戏。请把游戏装到 D:\\Games\\R2 这样的位置，或右键启动器选\"以管理员身份运行\"。", "「{0}」에 파일을 쓸 수 없어 업데이트할 수 없습니다. 게임을 D:\\Games\\R2 같은 위치로 옮기거나 런처를 \"관리자 권한으로 실행\"하세요.", "Лаунчер не может записывать в «{0}», поэтому обновить игру нельзя. Перенесите игру в D:\\Games\\R2 или запустите лаунчер от имени администратора." } },
            { "chkE401", new string[] { "系统的\"非 Unicode 程序语言\"和游戏语言不一致", "시스템 언어(유니코드 미지원 프로그램용)가 게임 언어와 다름", "Язык системы не совпадает с языком игры" } },
            { "chkE401d", new string[] { "系统当前是代码页 {0}，所选游戏语言需要 {1}（936 简体中文 / 949 韩语 / 1251 俄语），游戏里的文字可能显示成乱码。修改方法：控制面板 → 区域 → 管理 → 更改系统区域设置，选对应语言后重启电脑。", "현재 코드 페이지는 {0}이고, 선택한 게임 언어는 {1}이 필요합니다(936 중국어 간체 / 949 한국어 / 1251 러시아어). 글자가 깨질 수 있습니다. 제어판 → 국가 또는 지역 → 관리자 옵션 → 시스템 로캘 변경에서 해당 언어를 선택하고 재부팅하세요.", "Кодовая страница {0}, а игре нужна {1} (1251 — русский), текст может стать «кракозябрами». Панель управления → Регион → Дополнительно → Изменить язык системы, затем перезагрузка." } },
            { "chkE501", new string[] { "磁盘空间不足", "디스크 공간 부족", "Мало места на диске" } },
            { "chkE501d", new string[] { "「{0}」只剩 {1} GB，更新至少需要 {2} GB。请清理磁盘后再试。", "「{0}」에 {1}GB만 남았습니다. 업데이트에 최소 {2}GB가 필요합니다. 디스크를 정리한 뒤 다시 시도하세요.", "На «{0}» свободно {1} ГБ, для обновления нужно не менее {2} ГБ. Освободите место и повторите." } },
            { "chkE502", new string[] { "磁盘空间偏少", "디스크 공간이 적음", "Места на диске мало" } },
            { "chkE502d", new string[] { "「{0}」只剩 {1} GB，以后更新可能不够用，建议清理一下。", "「{0}」에 {1}GB만 남아 이후 업데이트에 부족할 수 있습니다.", "На «{0}» свободно {1} ГБ — для следующих обновлений может не хватить." } },
            { "chkE601", new string[] { "有游戏文件不见了（可能被杀毒软件隔离）", "게임 파일이 사라짐(백신이 격리했을 수 있음)", "Пропали файлы игры (возможно, удалил антивирус)" } },
            { "chkE601d", new string[] { "有 {0} 个游戏文件不见了（例如 {1}），很可能被杀毒软件隔离或删除了。启动器会重新下载；请把游戏文件夹加入杀毒软件的信任列表，不然还会被删。", "게임 파일 {0}개가 없어졌습니다(예: {1}). 백신이 격리·삭제했을 가능성이 큽니다. 런처가 다시 받지만, 게임 폴더를 백신 예외 목록에 추가하지 않으면 또 삭제됩니다.", "Пропало файлов игры: {0} (например, {1}). Скорее всего, их поместил в карантин антивирус. Лаунчер скачает их заново; добавьте папку игры в исключения антивируса, иначе их снова удалят." } },
            { "mReplay", new string[] { "重新播放完整流程", "전체 흐름 다시 보기", "Весь сценарий заново" } },
            { "mChecking", new string[] { "检查版本", "버전 확인", "Проверка версии" } },
            { "mDownloading", new string[] { "下载补丁", "패치 다운로드", "Загрузка патча" } },
            { "mVerifying", new string[] { "校验文件", "파일 검사", "Проверка файлов" } },
            { "mReady", new string[] { "已是最新（可开始游戏）", "최신 버전 (게임 시작 가능)", "Готово к игре" } },
            { "mMaint", new string[] { "服务器维护中", "서버 점검 중", "Технические работы" } },
            { "mFallback", new string[] { "地区线路挂了 → 回退主入口", "지역 경로 장애 → 메인으로 전환", "Регион. узлы упали → основной" } },
            { "mNodesDown", new string[] { "全部线路不可用", "모든 경로 연결 불가", "Все узлы недоступны" } },
            { "mFailed", new string[] { "更新失败", "업데이트 실패", "Ошибка обновления" } },
            { "mAbout", new string[] { "关于这个演示", "이 데모에 대해", "Об этом демо" } },
            { "about", new string[] { "这是启动器的界面原型。\n\n所有数据都是假的，用定时器演示：不联网、不读写客户端文件、不启动游戏。\n“演示”菜单可以随时切换各种状态。", "런처 UI 프로토타입입니다.\n\n모든 데이터는 가짜이며 타이머로 시연합니다. 네트워크 연결, 클라이언트 파일 읽기/쓰기, 게임 실행을 하지 않습니다.\n‘데모’ 메뉴에서 언제든지 상태를 바꿀 수 있습니다.", "Это прототип интерфейса лаунчера.\n\nВсе данные вымышлены и показываются по таймеру: без сети, без чтения и записи файлов клиента, без запуска игры.\nМеню «Демо» переключает состояния в любой момент." } },
        };
    }
}
