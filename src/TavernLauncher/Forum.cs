/*
 * Immutable records holding forum threads and their messages, friend lists sorted into incoming,
 * outgoing, grouped and ungrouped people, and chat lines; they only carry data.
 */
using System.Collections.Generic;

namespace TavernLauncher;

public sealed record ForumMessage(uint AccountId, string Username, string DisplayName,
    bool HasAvatar, string Body, string CreatedAt);

/// <summary>
/// The opening message is held apart from Replies, so Replies holds only the later messages.
/// </summary>
public sealed record ForumThreadDetail(uint Id, string Title, string Board, ForumMessage Opening,
    IReadOnlyList<ForumMessage> Replies, int Pin, bool Essence, string TitleColor);

public sealed record FriendGroup(uint Id, string Name, IReadOnlyList<PersonCard> Friends);
public sealed record FriendLists(IReadOnlyList<PersonCard> Incoming, IReadOnlyList<PersonCard> Outgoing,
    IReadOnlyList<FriendGroup> Groups, IReadOnlyList<PersonCard> Ungrouped);

public sealed record ChatLine(ulong Id, uint SenderId, string Body, string CreatedAt, bool Mine);
