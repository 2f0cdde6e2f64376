/*
 * Loads a JSON catalog of board profiles, hardware module templates and driver profiles into three
 * static arrays, and answers project queries from them. EnsureCatalog creates a "catalog" folder,
 * writes any missing file from the embedded defaults, then reads all three files back under a
 * lock. If that call never happened, EnsureLoaded parses the embedded defaults on the first query
 * instead. Query methods derive cores, libraries, package URLs, baud rates and reset modes from
 * the arrays. Project helpers create, import, update and validate project JSON objects against the
 * selected board and the hardware templates.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO;

namespace MelraBex.WebView2;

/// <summary>
/// All state is static and shared by the whole process, so a reload through EnsureCatalog replaces
/// the arrays for every caller at once.
/// </summary>
internal static class StudioCatalog
{
    /// <summary>
    /// File names inside the "catalog" subfolder of the runtime directory passed to EnsureCatalog;
    /// each pairs with one embedded default JSON constant below.
    /// </summary>
    private const string BoardsFileName = "boards.json";
    private const string HardwareFileName = "hardware-modules.json";
    private const string DriversFileName = "drivers.json";

    /// <summary>
    /// Serializes EnsureCatalog so two callers cannot interleave writing the seed files and
    /// swapping the arrays.
    /// </summary>
    private static readonly object LoadGate = new();
    /// <summary>
    /// Set to true by EnsureCatalog or EnsureLoaded; once set, EnsureLoaded no longer reparses the
    /// defaults, so a loaded disk catalog is kept.
    /// </summary>
    private static bool loaded;
    /// <summary>
    /// The initializers parse the embedded defaults, so these arrays are usable even before any
    /// load call.
    /// </summary>
    public static JsonArray BoardProfiles { get; private set; } = JsonNode.Parse(DefaultBoardsJson)!.AsArray();
    public static JsonArray HardwareTemplates { get; private set; } = JsonNode.Parse(DefaultHardwareJson)!.AsArray();
    public static JsonArray DriverProfiles { get; private set; } = JsonNode.Parse(DefaultDriversJson)!.AsArray();

    /// <summary>
    /// Existing catalog files are never overwritten, so edits made on disk survive restarts; only
    /// missing files are seeded before all three are read.
    /// </summary>
    public static void EnsureCatalog(string runtimeDirectory)
    {
        lock (LoadGate)
        {
            var directory = Path.Combine(runtimeDirectory, "catalog");
            Directory.CreateDirectory(directory);
            EnsureCatalogFile(Path.Combine(directory, BoardsFileName), DefaultBoardsJson);
            EnsureCatalogFile(Path.Combine(directory, HardwareFileName), DefaultHardwareJson);
            EnsureCatalogFile(Path.Combine(directory, DriversFileName), DefaultDriversJson);
            // ReadArray falls back to the embedded defaults per file, so one corrupt file does not
            // affect the other two arrays.
            BoardProfiles = ReadArray(Path.Combine(directory, BoardsFileName), DefaultBoardsJson);
            HardwareTemplates = ReadArray(Path.Combine(directory, HardwareFileName), DefaultHardwareJson);
            DriverProfiles = ReadArray(Path.Combine(directory, DriversFileName), DefaultDriversJson);
            loaded = true;
        }
    }

    /// <summary>
    /// Merges the package URLs of every board, drops blank entries and removes duplicates that
    /// differ only in letter case.
    /// </summary>
    public static IReadOnlyList<string> GetAdditionalPackageUrls()
    {
        EnsureLoaded();
        return BoardProfiles.OfType<JsonObject>()
            .SelectMany(board => ReadStringArray(board["additionalPackageUrls"]))
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Without a project, every board's cores are returned; with one, only the cores of its board,
    /// which falls back to the first profile for an unknown id.
    /// </summary>
    public static IReadOnlyList<string> GetRequiredCores(JsonObject? project = null)
    {
        EnsureLoaded();
        var boards = project is null
            ? BoardProfiles.OfType<JsonObject>()
            : new[] { GetBoardProfile(project["boardProfileId"]?.GetValue<string>() ?? "") };
        // DefaultIfEmpty supplies a core derived from the FQBN only when requiredCores is absent
        // or empty; for example, "arduino:avr:nano:cpu=atmega328old" yields "arduino:avr".
        return boards
            .SelectMany(board => ReadStringArray(board["requiredCores"]).DefaultIfEmpty(CoreIdFromFqbn(board["fqbn"]?.GetValue<string>() ?? "")))
            .Where(core => !string.IsNullOrWhiteSpace(core))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// With a project, this gathers the board's libraries plus those of each enabled hardware
    /// item's template; without one, it gathers every board's and every template's libraries.
    /// </summary>
    public static IReadOnlyList<string> GetRequiredLibraries(JsonObject? project = null)
    {
        EnsureLoaded();
        var libraries = new List<string>();
        if (project is not null)
        {
            var board = GetBoardProfile(project["boardProfileId"]?.GetValue<string>() ?? "");
            libraries.AddRange(ReadStringArray(board["requiredLibraries"]));
            // An item with no "enabled" key counts as enabled; an unknown type finds no template,
            // and ReadStringArray(null) then adds nothing.
            foreach (var item in (project["hardware"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                         .Where(item => item["enabled"]?.GetValue<bool>() ?? true))
            {
                var template = GetHardwareTemplate(item["type"]?.GetValue<string>() ?? "");
                libraries.AddRange(ReadStringArray(template?["requiredLibraries"]));
            }
        }
        else
        {
            libraries.AddRange(BoardProfiles.OfType<JsonObject>()
                .SelectMany(board => ReadStringArray(board["requiredLibraries"])));
            libraries.AddRange(HardwareTemplates.OfType<JsonObject>()
                .SelectMany(template => ReadStringArray(template["requiredLibraries"])));
        }

        // Blank names, which include null array entries turned into "", are dropped, and
        // duplicates are removed without regard to letter case.
        return libraries.Where(lib => !string.IsNullOrWhiteSpace(lib))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Builds the baud list from uploadBaudRates, dropping nulls and values of zero or less, then
    /// puts uploadBaudRate in front if it is not already listed. For example, a primary of 57600
    /// with a list of [115200] gives [57600, 115200]. A board with neither key gets [115200]. This
    /// method works on the board object passed in and does not load the catalog.
    /// </summary>
    public static IReadOnlyList<int> GetUploadBaudRates(JsonObject board)
    {
        var values = board["uploadBaudRates"] as JsonArray is { } array
            ? array.Select(item => item?.GetValue<int>() ?? 0).Where(value => value > 0).ToList()
            : new List<int>();
        var primary = board["uploadBaudRate"]?.GetValue<int>() ?? 115200;
        if (primary > 0 && !values.Contains(primary)) values.Insert(0, primary);
        return values.Count > 0 ? values : new[] { 115200 };
    }

    public static IReadOnlyList<string> GetResetModes(JsonObject board)
    {
        var modes = ReadStringArray(board["resetModes"]).ToArray();
        // The fallback list matches the reset modes of the embedded board profiles.
        return modes.Length > 0 ? modes : new[] { "open", "dtr-rts", "dtr-only" };
    }

    /// <summary>
    /// Clones every hardware item, including disabled ones, so the project itself is not changed,
    /// then enriches each clone with its template's label, description, pin fields, libraries and
    /// any code guidance. Items whose type has no template are added unchanged.
    /// </summary>
    public static JsonArray BuildPromptHardware(JsonObject project)
    {
        EnsureLoaded();
        var result = new JsonArray();
        foreach (var item in (project["hardware"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var clone = item.CloneNode().AsObject();
            var template = GetHardwareTemplate(clone["type"]?.GetValue<string>() ?? "");
            if (template is not null)
            {
                // Fixed pins are forced first, so the prompt always shows the template's mandated
                // pins even if the user picked others.
                ApplyFixedPins(clone, template);
                // moduleLabel prefers the template label and falls back to the item's own label,
                // then to an empty string.
                clone["moduleLabel"] = template["label"]?.GetValue<string>() ?? clone["label"]?.GetValue<string>() ?? "";
                clone["description"] = template["description"]?.GetValue<string>() ?? "";
                clone["pinFields"] = template["pinFields"]?.CloneNode();
                clone["requiredLibraries"] = template["requiredLibraries"]?.CloneNode() ?? new JsonArray();
                // codeGuidance is copied only when the template has it; among the embedded
                // templates only the RC522 one does.
                if (template["codeGuidance"] is not null) clone["codeGuidance"] = template["codeGuidance"]!.CloneNode();
            }
            result.Add(clone);
        }
        return result;
    }

    /// <summary>
    /// Overwrites an item's pins with the template defaults for every pin field marked fixed or
    /// readOnly. Other pins keep the user's values. For example, an RC522 item whose "ss" was set
    /// to D4 gets D10 back. The method does nothing when the template lacks pinFields or
    /// defaultPins, and it creates an empty pins object when the item has none.
    /// </summary>
    private static void ApplyFixedPins(JsonObject hardwareItem, JsonObject template)
    {
        if (template["pinFields"] is not JsonArray fields || template["defaultPins"] is not JsonObject defaults)
            return;
        var pins = hardwareItem["pins"] as JsonObject ?? new JsonObject();
        foreach (var field in fields.OfType<JsonObject>())
        {
            var isFixed = (field["fixed"]?.GetValue<bool>() ?? false) || (field["readOnly"]?.GetValue<bool>() ?? false);
            var key = field["key"]?.GetValue<string>() ?? "";
            // A fixed field is skipped if it has no key or if defaultPins has no value for that
            // key.
            if (!isFixed || string.IsNullOrWhiteSpace(key) || defaults[key] is null) continue;
            pins[key] = defaults[key]!.GetValue<string>();
        }
        // Attaches the pins object to the item, which matters when a new one was created above.
        hardwareItem["pins"] = pins;
    }

    /// <summary>
    /// Uses only the embedded defaults and never touches the disk; this is the path taken when
    /// EnsureCatalog was not called first.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (loaded) return;
        BoardProfiles = JsonNode.Parse(DefaultBoardsJson)!.AsArray();
        HardwareTemplates = JsonNode.Parse(DefaultHardwareJson)!.AsArray();
        DriverProfiles = JsonNode.Parse(DefaultDriversJson)!.AsArray();
        loaded = true;
    }

    /// <summary>
    /// Seeds a missing file by parsing and re-serializing the default with JsonOptions.Write; a
    /// file that already exists is left as it is.
    /// </summary>
    private static void EnsureCatalogFile(string path, string defaultJson)
    {
        if (!File.Exists(path))
            File.WriteAllText(path, JsonNode.Parse(defaultJson)!.ToJsonString(JsonOptions.Write), Encoding.UTF8);
    }

    /// <summary>
    /// Any read or parse failure falls back to the embedded default. This includes a file whose
    /// root is not an array, where AsArray throws. A file holding JSON null parses to null and also
    /// gets the default.
    /// </summary>
    private static JsonArray ReadArray(string path, string defaultJson)
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8))?.AsArray()
                   ?? JsonNode.Parse(defaultJson)!.AsArray();
        }
        catch
        {
            return JsonNode.Parse(defaultJson)!.AsArray();
        }
    }

    /// <summary>
    /// Matches the template type with an exact, case-sensitive comparison; the first match wins,
    /// and null means there is no template.
    /// </summary>
    private static JsonObject? GetHardwareTemplate(string type) =>
        HardwareTemplates.OfType<JsonObject>()
            .FirstOrDefault(item => item["type"]?.GetValue<string>() == type);

    /// <summary>
    /// Returns an empty sequence for anything that is not an array, and turns null entries into "",
    /// which callers filter out as blank.
    /// </summary>
    private static IEnumerable<string> ReadStringArray(JsonNode? node)
    {
        if (node is not JsonArray array) return Array.Empty<string>();
        return array.Select(item => item?.GetValue<string>() ?? "");
    }

    /// <summary>
    /// Keeps the first two colon-separated parts of an FQBN, for example "arduino:avr:uno" gives
    /// "arduino:avr". Fewer than two parts yields "", which callers drop.
    /// </summary>
    private static string CoreIdFromFqbn(string fqbn)
    {
        var parts = fqbn.Split(':', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? $"{parts[0]}:{parts[1]}" : "";
    }

    /// <summary>
    /// Returns a clone, so callers can change it without altering the catalog. An id with no match,
    /// including "", gets the first board profile, so the first catalog entry acts as the default
    /// board.
    /// </summary>
    public static JsonObject GetBoardProfile(string boardProfileId)
    {
        EnsureLoaded();
        return BoardProfiles.OfType<JsonObject>().FirstOrDefault(item => item["id"]?.GetValue<string>() == boardProfileId)?.CloneNode().AsObject()
               ?? BoardProfiles[0]!.CloneNode().AsObject();
    }

    /// <summary>
    /// Creates a fresh project with a new GUID, Uno board fields and the placeholder sketch. The
    /// owner must carry an "id" string. Index 0 gets the unnumbered name, and other indexes are
    /// shown one-based, so index 2 gives "Arduino AI 项目 3".
    /// </summary>
    public static JsonObject CreateDefaultProject(JsonObject owner, int index)
    {
        var now = DateTimeOffset.UtcNow.ToString("O");
        return new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["ownerId"] = owner["id"]!.GetValue<string>(),
            ["name"] = index == 0 ? "我的 Arduino AI 项目" : $"Arduino AI 项目 {index + 1}",
            ["boardProfileId"] = "arduino-uno",
            ["boardFqbn"] = "arduino:avr:uno",
            ["boardLabel"] = "Arduino Uno",
            ["hardware"] = new JsonArray(),
            ["promptHistory"] = new JsonArray(),
            ["currentPrompt"] = "",
            ["currentRefinementPrompt"] = "",
            ["generatedSketch"] = CreateInitialSketch(),
            ["status"] = "active",
            ["createdAt"] = now,
            ["updatedAt"] = now
        };
    }

    /// <summary>
    /// Imports a project under a new id, the given owner, fresh timestamps and active status. The
    /// board fields are rebuilt from the catalog profile, so an unknown boardProfileId becomes the
    /// first board. Hardware, history and sketch are cloned from the source when present.
    /// </summary>
    public static JsonObject NormalizeImportedProject(JsonObject owner, JsonObject source)
    {
        var board = GetBoardProfile(source["boardProfileId"]?.GetValue<string>() ?? "arduino-uno");
        var now = DateTimeOffset.UtcNow.ToString("O");
        return new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["ownerId"] = owner["id"]!.GetValue<string>(),
            ["name"] = source["name"]?.GetValue<string>() ?? "导入的 AI 项目",
            ["boardProfileId"] = board["id"]!.GetValue<string>(),
            ["boardFqbn"] = board["fqbn"]!.GetValue<string>(),
            ["boardLabel"] = board["label"]!.GetValue<string>(),
            ["hardware"] = source["hardware"]?.CloneNode() ?? new JsonArray(),
            ["promptHistory"] = source["promptHistory"]?.CloneNode() ?? new JsonArray(),
            ["currentPrompt"] = source["currentPrompt"]?.GetValue<string>() ?? "",
            ["currentRefinementPrompt"] = source["currentRefinementPrompt"]?.GetValue<string>() ?? "",
            ["generatedSketch"] = source["generatedSketch"]?.CloneNode() ?? CreateInitialSketch(),
            ["status"] = "active",
            ["createdAt"] = now,
            ["updatedAt"] = now
        };
    }

    /// <summary>
    /// Changes the given project in place and returns it. A new history entry goes first, and its
    /// status maps "idle" to "warning", keeps any other status and uses "success" when none is
    /// given. A mode of "refine" is recorded as refine_generate; any other mode is recorded as
    /// fresh_generate.
    /// </summary>
    public static JsonObject ApplyGeneration(
        JsonObject project,
        string mode,
        string prompt,
        string refinementPrompt,
        JsonObject sketch)
    {
        var history = project["promptHistory"] as JsonArray ?? new JsonArray();
        var newHistory = new JsonArray();
        newHistory.Add(new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["prompt"] = prompt,
            ["refinementPrompt"] = refinementPrompt,
            ["createdAt"] = DateTimeOffset.UtcNow.ToString("O"),
            ["status"] = sketch["status"]?.GetValue<string>() == "idle"
                ? "warning"
                : sketch["status"]?.GetValue<string>() ?? "success",
            ["summary"] = sketch["userMessage"]?.GetValue<string>() ?? "已完成代码生成。",
            ["action"] = mode == "refine" ? "refine_generate" : "fresh_generate"
        });

        // Keeping 19 older entries caps the history at 20, newest first. Each entry is cloned
        // because a JSON node can belong to only one parent array.
        foreach (var item in history.Take(19))
            newHistory.Add(item!.CloneNode());

        project["currentPrompt"] = prompt;
        project["currentRefinementPrompt"] = refinementPrompt;
        project["promptHistory"] = newHistory;
        // The sketch is cloned so the caller's object stays separate from the project tree and can
        // still be attached elsewhere.
        project["generatedSketch"] = sketch.CloneNode();
        project["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
        return project;
    }

    /// <summary>
    /// Returns warning strings for enabled hardware whose pins are not allowed on the project's
    /// board, or that share a pin with an earlier item. Fixed pins are applied to the project's own
    /// items first, so those items are changed in place. For example, two LEDs both on D2 give one
    /// warning naming the first LED.
    /// </summary>
    public static JsonArray ValidateProjectHardware(JsonObject project)
    {
        var warnings = new JsonArray();
        // The chosen board profile must have an allowedPins array, or this line throws; pin names
        // compare without regard to letter case.
        var allowedPins = GetBoardProfile(project["boardProfileId"]?.GetValue<string>() ?? "arduino-uno")["allowedPins"]!
            .AsArray().Select(item => item!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var usedPins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in (project["hardware"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                     .Where(item => item["enabled"]?.GetValue<bool>() ?? true))
        {
            var template = GetHardwareTemplate(item["type"]?.GetValue<string>() ?? "");
            if (template is not null)
                ApplyFixedPins(item, template);
            var label = item["label"]?.GetValue<string>() ?? "硬件";
            var pins = item["pins"] as JsonObject;
            if (pins is null) continue;
            foreach (var pin in pins)
            {
                var pinName = pin.Value?.GetValue<string>() ?? "";
                if (string.IsNullOrWhiteSpace(pinName)) continue;
                // A pin that is not allowed is never recorded as used, so two items on such a pin
                // each get only the not-allowed warning.
                if (!allowedPins.Contains(pinName))
                    warnings.Add($"{label} 使用了不可选引脚 {pinName}。");
                else if (usedPins.TryGetValue(pinName, out var other))
                    warnings.Add($"{label} 与 {other} 共用了 {pinName} 引脚。");
                else
                    usedPins[pinName] = label;
            }
        }

        return warnings;
    }

    /// <summary>
    /// The placeholder sketch has status "idle" and version 0; ApplyGeneration records an idle
    /// sketch status as "warning" in the history.
    /// </summary>
    private static JsonObject CreateInitialSketch() => new()
    {
        ["code"] = "// 配置左侧硬件并描述需求后，AI 会在这里生成 Arduino 代码。\nvoid setup() {\n  Serial.begin(9600);\n}\n\nvoid loop() {\n  delay(1000);\n}",
        ["status"] = "idle",
        ["warnings"] = new JsonArray("还没有生成代码。"),
        ["userMessage"] = "先添加硬件并填写需求，再点击生成代码。",
        ["missingHardware"] = new JsonArray(),
        ["version"] = 0,
        ["compileStatus"] = "idle",
        ["compileMessage"] = "尚未编译。"
    };

    /// <summary>
    /// The first entry is the fallback board for GetBoardProfile, and its id and FQBN match the
    /// values CreateDefaultProject writes.
    /// </summary>
    private const string DefaultBoardsJson = """
    [
      {
        "id": "arduino-uno",
        "label": "Arduino Uno",
        "fqbn": "arduino:avr:uno",
        "imageSrc": "/arduino-uno-board.svg",
        "allowedPins": ["D2","D3","D4","D5","D6","D7","D8","D9","D10","D11","D12","D13","A0","A1","A2","A3","A4","A5"],
        "pwmPins": ["D3","D5","D6","D9","D10","D11"],
        "analogInputOnlyPins": [],
        "processorLabel": "ATmega328P",
        "pinSummary": "D2-D13 / A0-A5",
        "pinNotes": ["D3/D5/D6/D9/D10/D11 support PWM."],
        "uploadProtocol": "stk500v1",
        "uploadTool": "native-stk500v1",
        "uploadBaudRate": 115200,
        "uploadBaudRates": [115200, 57600],
        "resetModes": ["open", "dtr-rts", "dtr-only"],
        "requiredCores": ["arduino:avr"],
        "requiredLibraries": [],
        "additionalPackageUrls": [],
        "recommendedDrivers": ["arduino-usb", "ch340", "cp210x", "ftdi"]
      },
      {
        "id": "arduino-nano-atmega328p-old",
        "label": "Arduino Nano ATmega328P (Old Bootloader)",
        "fqbn": "arduino:avr:nano:cpu=atmega328old",
        "imageSrc": "/arduino-nano-board.svg",
        "allowedPins": ["D2","D3","D4","D5","D6","D7","D8","D9","D10","D11","D12","D13","A0","A1","A2","A3","A4","A5"],
        "pwmPins": ["D3","D5","D6","D9","D10","D11"],
        "analogInputOnlyPins": ["A6","A7"],
        "processorLabel": "ATmega328P (Old Bootloader)",
        "pinSummary": "D2-D13 / A0-A5",
        "pinNotes": ["A6/A7 are analog-input only.", "A4=SDA, A5=SCL."],
        "uploadProtocol": "stk500v1",
        "uploadTool": "native-stk500v1",
        "uploadBaudRate": 57600,
        "uploadBaudRates": [57600, 115200],
        "resetModes": ["open", "dtr-rts", "dtr-only"],
        "requiredCores": ["arduino:avr"],
        "requiredLibraries": [],
        "additionalPackageUrls": [],
        "recommendedDrivers": ["ch340", "cp210x", "ftdi"]
      }
    ]
    """;

    /// <summary>
    /// Only the RC522 template marks pins as fixed, so ApplyFixedPins changes only that module's
    /// pins; allowedPinGroup and defaultConfig are not read in this class.
    /// </summary>
    private const string DefaultHardwareJson = """
    [
      {"type":"led","label":"LED 灯","description":"单色 LED 模块，默认高电平点亮。","defaultPins":{"signal":"D2"},"pinFields":[{"key":"signal","label":"信号"}],"defaultConfig":{"activeHigh":true}},
      {"type":"rgb-led","label":"RGB 彩灯","description":"三通道 RGB LED 模块。","defaultPins":{"red":"D3","green":"D5","blue":"D6"},"pinFields":[{"key":"red","label":"红"},{"key":"green","label":"绿"},{"key":"blue","label":"蓝"}],"defaultConfig":{"commonCathode":true}},
      {"type":"ws2812b","label":"WS2812B 彩灯","description":"WS2812B 灯带或单颗彩灯模块。","defaultPins":{"data":"D6"},"pinFields":[{"key":"data","label":"数据"}],"defaultConfig":{"ledCount":8},"requiredLibraries":["Adafruit NeoPixel"]},
      {"type":"traffic-light","label":"交通信号灯","description":"红、黄、绿三色信号灯模块。","defaultPins":{"red":"D4","yellow":"D5","green":"D6"},"pinFields":[{"key":"red","label":"红灯"},{"key":"yellow","label":"黄灯"},{"key":"green","label":"绿灯"}],"defaultConfig":{"activeHigh":true}},
      {"type":"dht11","label":"DHT11 温湿度传感器","description":"DHT11 温度和湿度传感器。","defaultPins":{"data":"D7"},"pinFields":[{"key":"data","label":"数据"}],"defaultConfig":{"readIntervalMs":2000},"requiredLibraries":["DHT sensor library"]},
      {"type":"passive-buzzer","label":"无源蜂鸣器","description":"使用 tone()/noTone() 驱动的蜂鸣器。","defaultPins":{"signal":"D8"},"pinFields":[{"key":"signal","label":"信号"}],"defaultConfig":{"frequency":1200}},
      {"type":"ultrasonic-hc-sr04","label":"HC-SR04 超声波传感器","description":"HC-SR04 超声波测距模块。","defaultPins":{"trig":"D9","echo":"D10"},"pinFields":[{"key":"trig","label":"Trig"},{"key":"echo","label":"Echo"}],"defaultConfig":{"unit":"cm"}},
      {"type":"tm1637-display","label":"TM1637 四位数码管","description":"四位 TM1637 数码管显示模块。","defaultPins":{"clk":"D10","dio":"D11"},"pinFields":[{"key":"clk","label":"CLK"},{"key":"dio","label":"DIO"}],"defaultConfig":{"brightness":5},"requiredLibraries":["TM1637"]},
      {"type":"motor-driver","label":"电机驱动模块","description":"一路方向控制引脚和一路 PWM 调速引脚。","defaultPins":{"low":"D2","pwm":"D3"},"pinFields":[{"key":"low","label":"方向"},{"key":"pwm","label":"PWM","allowedPinGroup":"pwm"}],"defaultConfig":{"direction":"low-plus-pwm"}},
      {"type":"rc522-rfid","label":"RC522 RFID 读卡器","description":"RC522 RFID 读卡器模块，使用 SPI 通信。","defaultPins":{"ss":"D10","rst":"D9","mosi":"D11","miso":"D12","sck":"D13"},"pinFields":[{"key":"ss","label":"SDA/SS","fixed":true},{"key":"rst","label":"RST","fixed":true},{"key":"mosi","label":"MOSI","fixed":true},{"key":"miso","label":"MISO","fixed":true},{"key":"sck","label":"SCK","fixed":true}],"defaultConfig":{"interface":"spi"},"requiredLibraries":["MFRC522"],"codeGuidance":["包含 #include <SPI.h> 和 #include <MFRC522.h>。","RC522 固定使用 MFRC522 rfid(10, 9)：第一个参数 SDA/SS=D10，第二个参数 RST=D9，不要交换。","在 Arduino Uno/Nano 上，MOSI=D11、MISO=D12、SCK=D13 是硬件 SPI 引脚。","setup() 中调用 SPI.begin() 和 rfid.PCD_Init()。","如果用户要求读取“卡片内容、卡内数字、卡里写入的数字”，不要读取 UID；应使用 PCD_Authenticate + MIFARE_Read 读取数据块。","课堂默认约定：把要读取的单个数字写到 MIFARE Classic 的 sector 1 / block 4，第一个字节可用数值 0x04 或 ASCII 字符 '4'。","如果用户只是要求识别某张卡或刷卡触发，可以读取 UID；UID 是卡号，不是卡内存储内容。","读取到卡片后建议记录 lastReadAt=millis()；如果需求要求读到后持续闪烁，不要只在 PICC_IsNewCardPresent() 为 true 的同一次循环里闪烁。","读取完成后调用 rfid.PICC_HaltA() 和 rfid.PCD_StopCrypto1()，便于后续继续读卡。"]},
      {"type":"custom-hardware","label":"自定义硬件","description":"自定义单引脚输入或输出模块。","defaultPins":{"signal":""},"pinFields":[{"key":"signal","label":"信号","allowedPinGroup":"custom-dynamic"}],"defaultConfig":{"customName":"自定义硬件","ioMode":"digital-output"}}
    ]
    """;

    /// <summary>
    /// These entries are only loaded into DriverProfiles; no method in this class reads them
    /// further.
    /// </summary>
    private const string DefaultDriversJson = """
    [
      {"id":"ch340","label":"CH340/CH341 USB Serial","match":{"vendorIds":["1a86"],"keywords":["ch340","ch341"]},"downloadUrl":"","notes":["Common on Nano-compatible boards."]},
      {"id":"cp210x","label":"CP210x USB to UART","match":{"vendorIds":["10c4"],"keywords":["cp210"]},"downloadUrl":"","notes":["Common on ESP32 development boards."]},
      {"id":"ftdi","label":"FTDI USB Serial","match":{"vendorIds":["0403"],"keywords":["ftdi"]},"downloadUrl":"","notes":["Common on older Arduino-compatible boards."]},
      {"id":"arduino-usb","label":"Arduino USB Driver","match":{"vendorIds":["2341","2a03"],"keywords":["arduino"]},"downloadUrl":"","notes":["Official Arduino boards usually work with this driver."]}
    ]
    """;
}
