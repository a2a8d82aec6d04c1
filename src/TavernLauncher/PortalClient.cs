/*
 * Declares a message-only exception and immutable positional records for sessions, games,
 * characters, people and forum threads; records compare by value, so instances with equal fields
 * are equal.
 */
using System;
using System.Collections.Generic;

namespace TavernLauncher;

public sealed class PortalException : Exception
{
    public PortalException(string message) : base(message) { }
}

public sealed record SessionInfo(string Token, string Username, uint AccountId);
public sealed record WowGame(string Name, string Subtitle, string RealmName, string RealmAddress, string Executable);
public sealed record CharacterBrief(string Name, int Level, string ClassName, bool Online);
/// <summary>
/// Record equality compares the Characters list by reference, so two cards holding separate lists
/// with the same items are not equal.
/// </summary>
public sealed record PersonCard(uint AccountId, string Username, string DisplayName, bool HasAvatar,
    string Relation, IReadOnlyList<CharacterBrief> Characters, int Unread);
public sealed record ForumThreadSummary(uint Id, uint AccountId, string Username, string DisplayName, bool HasAvatar,
    string Title, string Excerpt, int ReplyCount, string CreatedAt, string LastName, string LastAt, string Board,
    int Pin, bool Essence, string TitleColor);
