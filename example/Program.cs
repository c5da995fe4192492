/*
 * Command-line entry point that checks it got one or two arguments and builds one document through
 * CreateDocument. With two arguments it passes the input and template paths. With one, it opens
 * the input as a stream, whose message must name its own template. It then prints
 * OfficeDocumentFileNamePath.
 */
using System;
using System.IO;
using ZalviVia.Libraries;

namespace ZalviVia.Example
{
    // Makes one document: Example.exe Input.xml [Template.docx]
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit code 2 means wrong argument count; 1 means a rejected stream; 0 otherwise.
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("usage: Example.exe <input message> [<template .docx>]");
                return 2;
            }
            CreateDocument createDocument = new CreateDocument();
            if (args.Length == 2)
            {
                createDocument.CreateZalviViaDocument(args[0], args[1]);
            }
            else
            {
                // The stream is disposed once the build returns, before the path is printed.
                using (FileStream inputMsg = File.OpenRead(args[0]))
                {
                    if (!createDocument.CreateZalviViaDocument(inputMsg))
                    {
                        Console.Error.WriteLine("The message names no template (Header/TemplateToUse).");
                        return 1;
                    }
                }
            }
            Console.WriteLine(createDocument.OfficeDocumentFileNamePath);
            return 0;
        }
    }
}
