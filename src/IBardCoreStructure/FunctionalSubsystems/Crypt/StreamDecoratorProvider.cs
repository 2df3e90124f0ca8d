using System;
using System.IO;

namespace IBardCoreStructure.FunctionalSubsystems.Crypt
{
    /// <summary>
    /// Decorates the streams of an element's content on their way to and from the service.
    /// Both calls take a readable stream and give a readable stream; disposing the result disposes the source.
    /// </summary>
    public abstract class StreamDecoratorProvider
    {
        /// <summary>
        /// The bytes to store on the service, read from the element's plain content.
        /// </summary>
        public abstract Stream Encrypt(Stream plainContent);

        /// <summary>
        /// The element's plain content, read from the bytes stored on the service.
        /// </summary>
        public abstract Stream Decrypt(Stream storedContent);
    }
}
