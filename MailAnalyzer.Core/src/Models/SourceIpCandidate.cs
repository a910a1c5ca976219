/*
 * Pairs a candidate sender IP with its Received header index and excerpt.
 */
namespace MailAnalyzer.Core.Models;
public sealed record SourceIpCandidate(
    string IpAddress,
    int ReceivedHeaderIndex,
    string? SourceHeaderExcerpt);
