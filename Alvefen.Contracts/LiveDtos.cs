using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alvefen.Contracts
{
    /// <summary>
    /// Live ticket response — the WS URL plus an upgrade ticket and its expiry.
    /// </summary>
    public sealed record LiveTicketResponseDto(
        string Url,
        string Ticket,
        DateTimeOffset ExpiresAt);

    /// <summary>
    /// Envelope version (V) plus frame/message type constants.
    /// </summary>
    public static class LiveProtocol
    {
        /// <summary>
        /// Both message records carry this as V, so changing it changes every envelope on the wire.
        /// </summary>
        public const int Version = 1;

        // Client → server
        public const string Auth = "auth";

        // Server → client
        public const string Snapshot = "player.snapshot";
        public const string Delta = "player.delta";
        public const string Heartbeat = "heartbeat";
        public const string Ping = "ping";
        public const string Pong = "pong";
        public const string Error = "error";

        /// <summary>
        /// Shared serializer options: camelCase, null members omitted.
        /// </summary>
        public static readonly System.Text.Json.JsonSerializerOptions Json =
            new(System.Text.Json.JsonSerializerDefaults.Web)
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            };
    }

    /// <summary>
    /// Client → server message. Every message carries V.
    /// </summary>
    public sealed record LiveClientMessageDto(
        int V,
        string Type,
        string Ticket = null,
        long? Id = null);

    /// <summary>
    /// Server → client frame. Every frame carries V, TYPE, SEQ, SERVER_TIME.
    /// </summary>
    public sealed record LiveFrameDto(
        int V,
        string Type,
        long Seq,
        DateTimeOffset ServerTime,
        LivePlayerDataDto Data = null,
        string Code = null,
        long? Id = null);

    /// <summary>
    /// One player's data. All fields are optional: null means unchanged.
    /// IS_EMPTY is true when every field is null.
    /// </summary>
    public sealed record LivePlayerDataDto
    {
        /// <summary>
        /// False and null differ here: false is a value, null means unchanged.
        /// </summary>
        public bool? Present { get; init; }
        public string Name { get; init; }
        public string Species { get; init; }
        public string Gender { get; init; }
        public double? Growth { get; init; }
        /// <summary>
        /// Nested objects are only compared to null, so a Position or Nutrition whose own members
        /// are all null still makes IS_EMPTY false.
        /// </summary>
        public LivePositionDto Position { get; init; }
        public double? Health { get; init; }
        public double? Stamina { get; init; }
        public double? Hunger { get; init; }
        public double? Thirst { get; init; }
        /// <summary>
        /// An empty list is not null, so it counts as a change and keeps IS_EMPTY false. Only null
        /// means the slots are unchanged.
        /// </summary>
        public IReadOnlyList<string> MutationSlots { get; init; }
        public IReadOnlyList<string> ParentMutationSlots { get; init; }
        public IReadOnlyList<string> ElderMutationSlotsA { get; init; }
        public IReadOnlyList<string> ElderMutationSlotsB { get; init; }
        public bool? PrimeElder { get; init; }
        public LiveNutritionDto Nutrition { get; init; }

        /// <summary>
        /// Without this, the computed property would be written as "isEmpty" into every frame's
        /// data. It only summarises the fields below and has no setter, so it carries nothing a
        /// reader could set.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty =>
            Present == null && Name == null && Species == null && Gender == null
            && Growth == null && Position == null && Health == null && Stamina == null
            && Hunger == null && Thirst == null
            && MutationSlots == null && ParentMutationSlots == null
            && ElderMutationSlotsA == null && ElderMutationSlotsB == null
            && PrimeElder == null && Nutrition == null;
    }
}
