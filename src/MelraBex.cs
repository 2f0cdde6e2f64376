/*
 * Keeps users and projects in one JSON object that is loaded from a file when the store is built
 * and rewritten in full after each change. A login upserts a user from a remote payload. Project
 * calls filter, create, update and soft-delete entries using the caller's id and role: an admin
 * sees and changes all projects, and anyone else only their own. Values handed in or out are
 * copied with CloneNode, so callers never hold nodes from the stored tree. User records leave only
 * through PublicUser's fixed set of fields.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;

namespace MelraBex.WebView2;

internal static class JsonOptions
{
    /// <summary>
    /// Matches property names regardless of case when deserializing.
    /// </summary>
    public static readonly JsonSerializerOptions Read = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Serializes with camelCase property names and compact output.
    /// </summary>
    public static readonly JsonSerializerOptions Write = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };
}

internal static class JsonNodeCloneExtensions
{
    /// <summary>
    /// Makes a deep copy with no parent by writing the node to JSON text and parsing it back.
    /// System.Text.Json lets a node belong to only one parent, so a node already in a tree cannot
    /// be added to another without a copy like this.
    /// </summary>
    public static JsonNode? CloneNode(this JsonNode node)
    {
        return JsonNode.Parse(node.ToJsonString(JsonOptions.Write));
    }
}

/// <summary>
/// Requests are handled on separate tasks, so every public member holds the store's lock while it
/// reads or changes the data and writes the file.
/// </summary>
internal sealed class LocalDataStore
{
    private readonly string dataFile;
    /// <summary>
    /// Root object holding the users and projects arrays; ReadData adds either key when it is
    /// absent.
    /// </summary>
    private JsonObject data;

    public LocalDataStore(string dataFile)
    {
        this.dataFile = dataFile;
        data = ReadData();
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public JsonObject UpsertExternalUser(RemoteLoginPayload remote)
    {
        var users = data["users"]!.AsArray();
        // Users are matched by id only. A new id appends a record, and a known id has its profile
        // fields overwritten while email and createdAt stay as stored.
        var user = users.OfType<JsonObject>()
            .FirstOrDefault(item => item["id"]?.GetValue<string>() == remote.User.Id);
        var now = DateTimeOffset.UtcNow.ToString("O");

        if (user is null)
        {
            // The account value fills both accountCode and phone, and every upserted user gets the
            // student role, whatever the record held before.
            user = new JsonObject
            {
                ["id"] = remote.User.Id,
                ["name"] = remote.User.Name,
                ["email"] = "",
                ["accountCode"] = remote.User.Account,
                ["phone"] = remote.User.Account,
                ["role"] = "student",
                ["status"] = remote.User.Status ?? "active",
                ["temporaryPassword"] = remote.User.MustChangePassword,
                ["createdAt"] = now,
                ["lastLoginAt"] = now,
            };
            users.Add(user);
        }
        else
        {
            user["name"] = remote.User.Name;
            user["accountCode"] = remote.User.Account;
            user["phone"] = remote.User.Account;
            user["role"] = "student";
            user["status"] = remote.User.Status ?? "active";
            user["temporaryPassword"] = remote.User.MustChangePassword;
            user["lastLoginAt"] = now;
        }

        // The in-memory change is already made, so it stays even if the file write throws.
        Persist();
        return PublicUser(user);
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public JsonObject MarkPasswordChanged(string userId)
    {
        var user = RequireUser(userId);
        user["temporaryPassword"] = false;
        Persist();
        return PublicUser(user);
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public JsonObject? GetUser(string userId)
    {
        var user = data["users"]!.AsArray().OfType<JsonObject>()
            .FirstOrDefault(item => item["id"]?.GetValue<string>() == userId);
        return user is null ? null : PublicUser(user);
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public JsonArray ListProjects(JsonObject actor)
    {
        var actorId = actor["id"]!.GetValue<string>();
        var isAdmin = actor["role"]?.GetValue<string>() == "admin";
        // Soft-deleted projects are hidden. "O" timestamps from UtcNow share the +00:00 offset and
        // a fixed width, so sorting the strings sorts by time, and a project without updatedAt
        // sorts last as the empty string.
        var projects = data["projects"]!.AsArray().OfType<JsonObject>()
            .Where(project => project["status"]?.GetValue<string>() != "deleted")
            .Where(project => isAdmin || project["ownerId"]?.GetValue<string>() == actorId)
            .OrderByDescending(project => project["updatedAt"]?.GetValue<string>() ?? "")
            .Select(project => project.CloneNode()!)
            .ToArray();

        var result = new JsonArray();
        foreach (var project in projects) result.Add(project);
        return result;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public JsonObject? GetProject(JsonObject actor, string projectId)
    {
        var actorId = actor["id"]!.GetValue<string>();
        var isAdmin = actor["role"]?.GetValue<string>() == "admin";
        var project = data["projects"]!.AsArray().OfType<JsonObject>()
            .FirstOrDefault(item => item["id"]?.GetValue<string>() == projectId && item["status"]?.GetValue<string>() != "deleted");
        if (project is null) return null;
        // A missing project and one owned by someone else both return null, so callers cannot tell
        // them apart.
        if (!isAdmin && project["ownerId"]?.GetValue<string>() != actorId) return null;
        return project.CloneNode()!.AsObject();
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public JsonObject CreateProject(JsonObject actor, JsonObject project)
    {
        // For non-admins the owner is forced to the caller, which also changes the object passed
        // in; an admin's project keeps whatever ownerId it carries.
        if (actor["role"]?.GetValue<string>() != "admin")
        {
            project["ownerId"] = actor["id"]!.GetValue<string>();
        }

        // Ids are not checked for uniqueness here, and later lookups act on the first entry with a
        // matching id.
        data["projects"]!.AsArray().Add(project.CloneNode());
        Persist();
        return project.CloneNode()!.AsObject();
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public JsonObject UpdateProject(JsonObject actor, JsonObject project)
    {
        var actorId = actor["id"]!.GetValue<string>();
        var isAdmin = actor["role"]?.GetValue<string>() == "admin";
        var projects = data["projects"]!.AsArray();

        for (var index = 0; index < projects.Count; index += 1)
        {
            // Deleted projects still match here, since only the id is compared.
            if (projects[index] is not JsonObject existing || existing["id"]?.GetValue<string>() != project["id"]?.GetValue<string>()) continue;
            if (!isAdmin && existing["ownerId"]?.GetValue<string>() != actorId)
            {
                throw new InvalidOperationException("无权访问该项目。");
            }

            // The caller's object is stamped and then replaces the stored entry whole, so any
            // fields it lacks are dropped from the store.
            project["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
            projects[index] = project.CloneNode();
            Persist();
            return project.CloneNode()!.AsObject();
        }

        throw new InvalidOperationException("项目不存在。");
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void DeleteProject(JsonObject actor, string projectId)
    {
        // GetProject applies the same visibility rule, and a missing or hidden project returns
        // silently. The lock is reentrant, so calling other synchronized members from here does
        // not block.
        var existing = GetProject(actor, projectId);
        if (existing is null) return;

        // Only the copy is marked. It is written back through UpdateProject, which also bumps
        // updatedAt, and the entry stays in the file.
        existing["status"] = "deleted";
        existing["deletedAt"] = DateTimeOffset.UtcNow.ToString("O");
        UpdateProject(actor, existing);
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void EnsureStarterProject(JsonObject actor)
    {
        // Only a student with no visible, non-deleted project gets a default one.
        if (actor["role"]?.GetValue<string>() != "student") return;
        if (ListProjects(actor).Count > 0) return;
        CreateProject(actor, StudioCatalog.CreateDefaultProject(actor, 0));
    }

    private JsonObject ReadData()
    {
        try
        {
            // A missing file, or one that parses to JSON null, falls through to a new empty store
            // that is written out at once. A root that is not an object makes AsObject throw, and
            // the catch turns that into a failure.
            if (File.Exists(dataFile))
            {
                var parsed = JsonNode.Parse(File.ReadAllText(dataFile, Encoding.UTF8))?.AsObject();
                if (parsed is not null)
                {
                    parsed["users"] ??= new JsonArray();
                    parsed["projects"] ??= new JsonArray();
                    return parsed;
                }
            }
        }
        catch (Exception ex)
        {
            // A file that exists but cannot be read is never replaced by an empty store, so its
            // users and projects are kept; the start fails instead.
            throw new InvalidOperationException($"无法读取数据文件 {dataFile}。", ex);
        }

        var fallback = new JsonObject
        {
            ["users"] = new JsonArray(),
            ["projects"] = new JsonArray(),
        };
        Write(fallback);
        return fallback;
    }

    private JsonObject RequireUser(string userId)
    {
        var user = data["users"]!.AsArray().OfType<JsonObject>()
            .FirstOrDefault(item => item["id"]?.GetValue<string>() == userId);
        // Unlike GetUser, an unknown id is an error here, because the caller is about to change
        // the record.
        return user ?? throw new InvalidOperationException("用户不存在。");
    }

    private static JsonObject PublicUser(JsonObject user)
    {
        // Copies a fixed set of fields and supplies defaults for missing ones, so other stored
        // fields never leave the store. A missing createdAt is filled with the current time in the
        // result only, not in the stored record.
        return new JsonObject
        {
            ["id"] = user["id"]?.CloneNode(),
            ["name"] = user["name"]?.CloneNode(),
            ["email"] = user["email"]?.CloneNode() ?? "",
            ["accountCode"] = user["accountCode"]?.CloneNode() ?? "",
            ["phone"] = user["phone"]?.CloneNode() ?? "",
            ["role"] = user["role"]?.CloneNode() ?? "student",
            ["status"] = user["status"]?.CloneNode() ?? "active",
            ["temporaryPassword"] = user["temporaryPassword"]?.CloneNode() ?? false,
            ["createdAt"] = user["createdAt"]?.CloneNode() ?? DateTimeOffset.UtcNow.ToString("O"),
            ["lastLoginAt"] = user["lastLoginAt"]?.CloneNode(),
        };
    }

    private void Persist()
    {
        Write(data);
    }

    private void Write(JsonObject value)
    {
        // Creates the folder first; the whole tree is rewritten, indented, on every save.
        Directory.CreateDirectory(Path.GetDirectoryName(dataFile)!);
        File.WriteAllText(dataFile, value.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }
}
