/*
 * Decorator that runs listeners around a wrapped converter. Each call creates fresh listeners from
 * the factories and runs their before hooks. It then runs the wrapped converter and gives each
 * listener either the document or the exception before disposing it. Listener errors are only
 * logged. The converter's own exception is rethrown after all listeners finish.
 */
using System;
using System.Collections.Generic;
using System.IO;

using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen
{
    internal class ObservableConverter : Converter
    {
        private readonly IReadOnlyList<Func<IConverterListener>> _listenerFactories;
        private readonly Converter _originalConverter;

        public ObservableConverter(Converter originalConverter, IReadOnlyList<Func<IConverterListener>> listenerFactories)
        {
            _originalConverter = originalConverter ?? throw new ArgumentNullException(nameof(originalConverter));
            _listenerFactories = listenerFactories ?? throw new ArgumentNullException(nameof(listenerFactories));
        }

        public override Document ConvertToFixedDocument(Stream inStm, RequestParameters rp, SourceDocumentProfile profile)
        {
            var converterListeners = new List<IConverterListener>();
            
            // A factory that throws is logged and left out, so that listener gets no hooks and is
            // never disposed.
            foreach (var factory in _listenerFactories)
            {
                try
                {
                    converterListeners.Add(factory());
                }
                catch(Exception ex)
                {
                    Logger.Warn($"Cannot create converter listener: {ex}");
                }
            }

            foreach (var listener in converterListeners)
            {
                // Rewinding before each listener lets every listener read from the start even
                // after an earlier one consumed the stream; non-seekable streams pass through
                // unchanged.
                if(inStm.CanSeek) inStm.Seek(0, SeekOrigin.Begin);

                try
                {
                    listener.BeforeConvertToFixedDocument(inStm, rp, profile);
                }
                catch (Exception ex)
                {
                    Logger.Warn($"{listener.GetType().Name} convert listener failed on pre process operation: {ex}");
                }
            }

            Document doc = null;
            Exception conversionError = null;

            try
            {
                // Rewinds again so the converter sees the whole input after the listeners have
                // read it.
                if (inStm.CanSeek) inStm.Seek(0, SeekOrigin.Begin);

                doc = _originalConverter.ConvertToFixedDocument(inStm, rp, profile);
            }
            catch (Exception ex)
            {
                conversionError = ex;
            }

            foreach (var listener in converterListeners)
            {
                try
                {
                    // Success means a non-null document, so a converter that returns null without
                    // throwing sends the failure hook a null error.
                    if (doc != null)
                    {
                        listener.AfterConvertToFixedDocumentSuccess(doc);
                    }
                    else
                    {
                        listener.AfterConvertToFixedDocumentFailure(conversionError);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"{listener.GetType().Name} convert listener failed on post process operation: {ex}");
                }
                
                // Dispose has its own try, so a failing post hook still leads to disposal.
                try
                {
                    listener.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.Warn($"{listener.GetType().Name} convert listener dispose failed: {ex}");
                }
            }
            // Thrown only after every listener has been notified and disposed.
            if (conversionError != null) throw conversionError;

            return doc;
        }
    }
}
