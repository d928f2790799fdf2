/*
 * Translates an exception into the ProcessedFileStatus recorded for a file. The checks use "is",
 * so an exception matches the first listed type it derives from. ConversionException,
 * PreviewGeneratorException and every unmatched exception all become ConverterFailure. A null
 * argument matches no check and also yields ConverterFailure.
 */
using System;
using RallaRen.Library.DocumentPreviewGenerator.Exceptions;
using RallaRen.Library.Entities.Enums;
using RallaRen.Library.ImportRules.Exceptions;

namespace RallaRen.Library.DocumentPreviewGenerator
{
    public static class ConversionExceptionMapper
    {
        public static ProcessedFileStatus MapException(Exception ex)
        {
            if (ex is DatabaseException)
            {
                return ProcessedFileStatus.DatabaseError;
            }

            if (ex is UnsupportedFormatException)
            {
                return ProcessedFileStatus.UnsupportedFormata;
            }

            if (ex is CorruptedDataException)
            {
                return ProcessedFileStatus.CorruptedData;
            }

            if (ex is UnexpectedErrorException)
            {
                return ProcessedFileStatus.UnexpectedError;
            }

            if (ex is InitializationException)
            {
                return ProcessedFileStatus.InitilizationError;
            }

            if (ex is ConversionException)
            {
                return ProcessedFileStatus.ConverterFailure;
            }

            if (ex is PreviewGeneratorException)
            {
                return ProcessedFileStatus.ConverterFailure;
            }

            if (ex is ImportRuleException)
            {
                return ProcessedFileStatus.FilterRuleFailed;
            }

            return ProcessedFileStatus.ConverterFailure;
        }
    }
}
