/*
 * Reader contract in which each reader declares one file extension and turns a file into
 * CommonMailData.
 */
using MailAnalyzer.Core.Models;

namespace MailAnalyzer.Core.Abstractions;

public interface IMailReader
{
    string SupportedExtension { get; }

    CommonMailData Read(string filePath);
}
