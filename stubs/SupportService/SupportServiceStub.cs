/*
 * Stand-in for the support service ("Диспетчер"), which cannot be had here: a small ASP.NET Core
 * app on 127.0.0.1 with its state in memory, serving exactly the calls DeviceApiClient makes under
 * /v1 (bodies in DispatcherJson's snake_case, errors as problem+json), the realtime WebSocket its
 * subscription and join answers name, and /stub/ calls, loopback only and without a token, through
 * which a person or a test plays the support side: activation codes, the engineer's messages,
 * revocation, remote-session requests and the engineer's signalling. Requests take turns on the
 * state's gate, so the handlers need no locking of their own.
 */
using System.Net;
using System.Text.Json;
using CalsaZa.Contracts;
using CalsaZa.Dispatcher;
using CalsaZa.Remote.Signaling;

namespace CalsaZa.Stubs.SupportService;

/// <summary>Сборка приложения заглушки службы поддержки.</summary>
public static class SupportServiceStub
{
    private sealed record ActivateBody(string? Token, string? MachineName);
    private sealed record RegisterBody(string? Inn, string? FullName, bool Consent, string? Email, string? Phone, string? MachineName);
    private sealed record TokenBody(Guid DeviceId, string? Credential);
    private sealed record SendBody(Guid ClientMessageId, string? Text, List<string>? Attachments);
    private sealed record ConsentBody(bool Granted, ConsentDenialReason? Reason);
    private sealed record EventBody(RemoteSessionEvent Event, DateTimeOffset ObservedAt, RemoteEndReason? Reason);
    private sealed record EngineerText(string? Text, string? EngineerName);
    private sealed record SessionAsk(Guid ConversationId, string? EngineerName, string? Reason, List<string>? RequestedAccess);
    private sealed record EngineerSignal(string? Type, JsonElement Body);

    /// <summary>
    /// Собирает приложение. Аргументы: --urls (по умолчанию http://127.0.0.1:5080),
    /// --token-lifetime в секундах (600), --ping-interval в секундах (25).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        // Its own lines (devices, conversations, sessions) stay; ASP.NET's per-request lines go.
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = DispatcherJson.Options.PropertyNamingPolicy;
            foreach (var converter in DispatcherJson.Options.Converters)
                o.SerializerOptions.Converters.Add(converter);
        });
        // Unreadable bodies end as 400 with a problem+json body, not as an exception page.
        builder.Services.AddProblemDetails();
        builder.Services.Configure<RouteHandlerOptions>(o => o.ThrowOnBadRequest = false);

        var state = new StubState(TimeSpan.FromSeconds(builder.Configuration.GetValue("token-lifetime", 600)));
        var ping = TimeSpan.FromSeconds(builder.Configuration.GetValue("ping-interval", 25));
        var app = builder.Build();
        app.UseStatusCodePages();
        app.UseWebSockets();
        app.Map("/connection/websocket", context => RealtimeHub.ServeAsync(context, state, ping));
        MapDevice(app, state);
        MapStub(app, state);
        return app;
    }

    private static IResult Problem(int status, string title, string? detail = null) =>
        Results.Problem(detail, statusCode: status, title: title);

    private static IResult Bad(string title) => Problem(400, title);

    private static IResult NotFound(string what) => Problem(404, "Не найдено", what);

    private static string WebSocketUrl(HttpContext context) => $"ws://{context.Request.Host}/connection/websocket";

    /// <summary>Пропускает запросы к состоянию по одному.</summary>
    private static RouteGroupBuilder Group(WebApplication app, string prefix, StubState state) =>
        app.MapGroup(prefix).AddEndpointFilter(async (context, next) =>
        {
            await state.Gate.WaitAsync();
            try
            {
                return await next(context);
            }
            finally
            {
                state.Gate.Release();
            }
        });

    /// <summary>Вызовы рабочего места: /v1/devices.</summary>
    private static void MapDevice(WebApplication app, StubState state)
    {
        var log = app.Logger;
        var v1 = Group(app, "/v1/devices", state);
        v1.MapPost("/activate", (ActivateBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Token) || string.IsNullOrWhiteSpace(body.MachineName))
                return Bad("Нужны код активации и имя компьютера.");
            if (!state.Codes.TryGetValue(body.Token, out var used))
                return NotFound("Код активации не найден.");
            if (used)
                return Problem(409, "Код активации уже использован.");

            state.Codes[body.Token] = true;
            var device = state.AddDevice(body.MachineName, StubState.KnownOrganization, null);
            log.LogInformation("Активировано рабочее место {Device} ({Machine})", device.Id, device.MachineName);
            return Results.Ok(state.Activation(device));
        });

        // Field errors are 422 with the sentence in the title: the registration form shows it as is.
        v1.MapPost("/me/self-register", (RegisterBody body) =>
        {
            if (!Inn.IsValid(body.Inn))
                return Problem(422, "ИНН организации указан неверно.");
            if (string.IsNullOrWhiteSpace(body.FullName))
                return Problem(422, "Укажите фамилию и имя.");
            if (!body.Consent)
                return Problem(422, "Нужно согласие на обработку персональных данных.");
            if (string.IsNullOrWhiteSpace(body.MachineName))
                return Bad("Нужно имя компьютера.");

            var inn = Inn.Normalize(body.Inn)!;
            var organization = inn == StubState.KnownOrganization.Inn
                ? StubState.KnownOrganization
                : new Organization(null, "", inn, "unverified");
            var device = state.AddDevice(body.MachineName, organization,
                new Contact(body.FullName.Trim(), body.Phone ?? "", body.Email ?? ""));
            log.LogInformation("Зарегистрировано рабочее место {Device} по ИНН {Inn}", device.Id, inn);
            return Results.Ok(state.Activation(device));
        });

        v1.MapPost("/token", (TokenBody body) =>
            state.Devices.TryGetValue(body.DeviceId, out var device) && !device.Revoked && device.Credential == body.Credential
                ? Results.Ok(new { access_token = state.Issue("access", device.Id), expires_in = (int)state.TokenLifetime.TotalSeconds })
                : Problem(401, "Рабочее место не опознано.", "Реквизита неизвестна или рабочее место отключено."));

        var me = v1.MapGroup("/me").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            if (state.Check("access", header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null) is not { } device)
                return Problem(401, "Требуется вход.", "Токен доступа отсутствует, истёк или рабочее место отключено.");
            context.HttpContext.Items[typeof(Device)] = device;
            return await next(context);
        });
        static Device Me(HttpContext context) => (Device)context.Items[typeof(Device)]!;
        Chat? Own(HttpContext context, Guid id) =>
            state.Chats.TryGetValue(id, out var chat) && chat.DeviceId == Me(context).Id ? chat : null;
        RemoteSession? OwnSession(HttpContext context, Guid id) =>
            state.Sessions.TryGetValue(id, out var session) && session.Chat.DeviceId == Me(context).Id ? session : null;
        RealtimeSubscription Subscription(HttpContext context, string channel) => new(WebSocketUrl(context),
            state.Issue("connect", Me(context).Id), channel, state.Issue("subscribe", Me(context).Id, channel));

        me.MapGet("", (HttpContext context) =>
        {
            var device = Me(context);
            return Results.Ok(new DeviceProfile(device.Id, device.MachineName, device.RegisteredAt, device.Organization,
                device.Contact, StubState.MaxUploadBytes));
        });

        me.MapPost("/revoke", (HttpContext context) =>
        {
            Me(context).Revoked = true;
            return Results.NoContent();
        });

        me.MapGet("/directions", () => Results.Ok(StubState.Directions));

        me.MapGet("/conversations", (HttpContext context, int? limit) => limit < 1
            ? Bad("limit должен быть положительным.")
            : Results.Ok(state.Chats.Values.Where(c => c.DeviceId == Me(context).Id).Select(c => c.Info)
                .OrderByDescending(c => c.CreatedAt).Take(limit ?? int.MaxValue).ToList()));

        me.MapPost("/conversations", (HttpContext context, NewConversation body) =>
        {
            var direction = StubState.Directions.FirstOrDefault(d => d.Code == body.Direction);
            if (direction is null || string.IsNullOrWhiteSpace(body.Text))
                return Bad("Нужны известное направление и текст обращения.");

            var device = Me(context);
            var now = DateTimeOffset.UtcNow;
            var subject = body.Text.Trim().Split('\n')[0].Trim();
            var chat = new Chat(device.Id, new Conversation(Guid.NewGuid(), $"CZ-{1001 + state.Chats.Count}",
                ConversationStatus.New, direction.Code, direction.Title, body.Impact,
                subject.Length > 80 ? subject[..80] : subject, now, now, null));
            state.Chats[chat.Info.Id] = chat;
            state.AddMessage(chat, new Message(Guid.NewGuid(), null, SenderKind.Client,
                device.Contact?.Name ?? device.MachineName, body.Text, now, []));
            log.LogInformation("Обращение {Number} {Id}", chat.Info.Number, chat.Info.Id);
            return Results.Ok(chat.Info);
        });

        me.MapGet("/conversations/{id:guid}", (HttpContext context, Guid id) =>
            Own(context, id) is { } chat ? Results.Ok(chat.Info) : NotFound("Обращение не найдено."));

        me.MapGet("/conversations/{id:guid}/messages", (HttpContext context, Guid id, Guid? after) =>
        {
            if (Own(context, id) is not { } chat)
                return NotFound("Обращение не найдено.");
            var from = after is null ? 0 : chat.Messages.FindIndex(m => m.Id == after) + 1;
            return from == 0 && after is not null
                ? Bad("Сообщение after в этом обращении не найдено.")
                : Results.Ok(chat.Messages.Skip(from).ToList());
        });

        me.MapPost("/conversations/{id:guid}/messages", (HttpContext context, Guid id, SendBody body) =>
        {
            if (Own(context, id) is not { } chat)
                return NotFound("Обращение не найдено.");
            // A repeat of a client message id is the same message, not a new one.
            if (chat.Messages.FirstOrDefault(m => m.ClientMessageId == body.ClientMessageId) is { } earlier)
                return Results.Ok(earlier);
            var tickets = body.Attachments ?? [];
            if (body.ClientMessageId == Guid.Empty || string.IsNullOrWhiteSpace(body.Text) && tickets.Count == 0)
                return Bad("Нужны client_message_id и текст или вложение.");
            if (tickets.Any(t => !state.Uploads.TryGetValue(t, out var upload) || upload.ChatId != id))
                return Bad("Талон вложения не найден.");

            var attachments = tickets.Distinct().Select(ticket =>
            {
                state.Uploads.Remove(ticket, out var upload);
                var fileId = Guid.NewGuid();
                state.Files[fileId] = upload!;
                return new Attachment(fileId, upload!.FileName, upload.MimeType, upload.Content.Length,
                    $"http://{context.Request.Host}/stub/attachments/{fileId}");
            }).ToList();
            var device = Me(context);
            var message = new Message(Guid.NewGuid(), body.ClientMessageId, SenderKind.Client,
                device.Contact?.Name ?? device.MachineName, body.Text ?? "", DateTimeOffset.UtcNow, attachments);
            state.AddMessage(chat, message);
            log.LogInformation("Сообщение клиента в {Number}: {Text}", chat.Info.Number, message.Text);
            return Results.Ok(message);
        });

        me.MapPost("/conversations/{id:guid}/attachments", async (HttpContext context, Guid id) =>
        {
            if (Own(context, id) is null)
                return NotFound("Обращение не найдено.");
            if (!context.Request.HasFormContentType || (await context.Request.ReadFormAsync()).Files["file"] is not { } file)
                return Bad("Нужен файл в поле file.");
            if (file.Length > StubState.MaxUploadBytes)
                return Problem(413, "Файл слишком большой.");

            using var content = new MemoryStream();
            await file.CopyToAsync(content);
            var ticket = StubState.NewSecret();
            state.Uploads[ticket] = new Upload(id, file.FileName, file.ContentType ?? "application/octet-stream", content.ToArray());
            return Results.Ok(new AttachmentTicket(ticket, file.FileName, file.Length));
        });

        me.MapGet("/conversations/{id:guid}/realtime", (HttpContext context, Guid id) =>
            Own(context, id) is null ? NotFound("Обращение не найдено.") : Results.Ok(Subscription(context, $"conversation:{id}")));

        me.MapGet("/remote-sessions/pending", (HttpContext context) =>
            state.Sessions.Values.FirstOrDefault(s => s.Chat.DeviceId == Me(context).Id && s.State == "pending"
                && s.ExpiresAt > DateTimeOffset.UtcNow) is not { } session
                ? Results.NoContent()
                : Results.Ok(new RemoteSessionRequest(session.Id, session.EngineerName, session.Chat.Info.Number,
                    session.Reason, session.Access, session.ExpiresAt, session.Chat.Info.Id)));

        me.MapPost("/remote-sessions/{sid:guid}/consent", (HttpContext context, Guid sid, ConsentBody body) =>
        {
            if (OwnSession(context, sid) is not { } session)
                return NotFound("Сеанс не найден.");
            if (session.State != "pending" || session.ExpiresAt <= DateTimeOffset.UtcNow)
                return Problem(409, "Просьба о сеансе уже не действует.");
            session.State = body.Granted ? "granted" : "denied";
            log.LogInformation("Сеанс {Session}: {State} {Reason}", sid, session.State, body.Reason);
            return Results.NoContent();
        });

        // No STUN or TURN server runs beside the stub, so the ICE list is empty: host candidates only.
        me.MapPost("/remote-sessions/{sid:guid}/join", (HttpContext context, Guid sid) =>
            OwnSession(context, sid) switch
            {
                null => NotFound("Сеанс не найден."),
                { State: not "granted" } => Problem(409, "Сеанс не разрешён или уже закончен."),
                var session => Results.Ok(new RemoteJoin(sid, "client", Subscription(context, $"remote:{sid}"), [],
                    session.EngineerName, DateTimeOffset.UtcNow + state.TokenLifetime)),
            });

        me.MapPost("/remote-sessions/{sid:guid}/events", (HttpContext context, Guid sid, EventBody body) =>
        {
            if (OwnSession(context, sid) is not { } session)
                return NotFound("Сеанс не найден.");
            if (body.Event == RemoteSessionEvent.Ended)
                session.State = "ended";
            log.LogInformation("Сеанс {Session}: {Event} {Reason} в {At}", sid, body.Event, body.Reason, body.ObservedAt);
            return Results.NoContent();
        });
    }

    /// <summary>Вызовы за службу поддержки: /stub, только с этого же компьютера.</summary>
    private static void MapStub(WebApplication app, StubState state)
    {
        var stub = Group(app, "/stub", state).AddEndpointFilter(async (context, next) =>
            context.HttpContext.Connection.RemoteIpAddress is { } ip && IPAddress.IsLoopback(ip)
                ? await next(context)
                : Problem(403, "Только с этого компьютера."));

        stub.MapPost("/activation-codes", () =>
        {
            var code = StubState.NewSecret()[..10];
            state.Codes[code] = false;
            return Results.Ok(new { code });
        });

        stub.MapPost("/conversations/{id:guid}/messages", (Guid id, EngineerText body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Text))
                return Bad("Нужен текст.");
            if (!state.Chats.TryGetValue(id, out var chat))
                return NotFound("Обращение не найдено.");
            var name = string.IsNullOrWhiteSpace(body.EngineerName) ? "Инженер поддержки" : body.EngineerName;
            var message = new Message(Guid.NewGuid(), null, SenderKind.Engineer, name, body.Text, DateTimeOffset.UtcNow, []);
            chat.Info = chat.Info with { Status = ConversationStatus.InProgress, AssignedEngineer = name };
            state.AddMessage(chat, message);
            return Results.Ok(message);
        });

        stub.MapPost("/devices/{id:guid}/revoke", (Guid id) =>
        {
            if (!state.Devices.TryGetValue(id, out var device))
                return NotFound("Рабочее место не найдено.");
            device.Revoked = true;
            return Results.NoContent();
        });

        stub.MapPost("/remote-sessions", (SessionAsk body) =>
        {
            if (!state.Chats.TryGetValue(body.ConversationId, out var chat))
                return NotFound("Обращение не найдено.");
            var session = new RemoteSession
            {
                Id = Guid.NewGuid(), Chat = chat,
                EngineerName = string.IsNullOrWhiteSpace(body.EngineerName) ? "Инженер поддержки" : body.EngineerName,
                Reason = body.Reason ?? "", Access = body.RequestedAccess ?? ["desktop", "input"],
                ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(2),
            };
            state.Sessions[session.Id] = session;
            return Results.Ok(new { session_id = session.Id });
        });

        // The engineer's envelope is made by RemoteEnvelope itself, numbered after the last one.
        stub.MapPost("/remote-sessions/{sid:guid}/publish", (Guid sid, EngineerSignal body) =>
        {
            if (body.Type is null || !RemoteEnvelope.IsAllowed(RemoteRole.Engineer, body.Type)
                || body.Body.ValueKind != JsonValueKind.Object)
                return Bad("Нужны type (answer, candidate или bye) и body-объект.");
            if (!state.Sessions.TryGetValue(sid, out var session))
                return NotFound("Сеанс не найден.");
            var seq = ++session.EngineerSeq;
            var channel = $"remote:{sid}";
            state.Topic(channel).LastSeq["engineer"] = seq;
            var publication = state.Publish(channel, RemoteEnvelope.Create(sid, seq, body.Type, RemoteRole.Engineer, body.Body));
            return Results.Ok(new { seq, offset = publication.Offset });
        });

        stub.MapGet("/remote-sessions/{sid:guid}/signals", (Guid sid) => !state.Sessions.ContainsKey(sid)
            ? NotFound("Сеанс не найден.")
            : Results.Ok(state.Topic($"remote:{sid}").History.Select(p => p.Data)
                .Where(d => d.TryGetProperty("from", out var from) && from.GetString() == "client").ToList()));

        stub.MapGet("/attachments/{id:guid}", (Guid id) => state.Files.TryGetValue(id, out var file)
            ? Results.File(file.Content, file.MimeType, file.FileName)
            : NotFound("Файл не найден."));
    }
}
