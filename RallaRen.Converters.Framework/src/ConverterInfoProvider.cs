/*
 * Base for the single provider that maps an input format to a converter type; construction
 * registers it with the manager and wraps any failure in UnexpectedErrorException.
 */
using System;

using RallaRen.DocumentConversion;

namespace RallaRen
{
    public abstract class ConverterInfoProvider
    {
        public ConverterInfoProvider()
        {
            try
            {
                ConverterManager.Instance.RegisterInfoProvider(this);
            }
            catch (Exception ex)
            {
                throw new UnexpectedErrorException("Converter Info Provider ", ex);
            }
        }

        public abstract Type InputFormatToConverterType(InputFormat inputFormat);
    }
}
