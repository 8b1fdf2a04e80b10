/* Stand-in for the Windows API set DLL api-ms-win-core-localization-l1-2-1.dll: its FormatMessageW.
   This system has no message table, so it writes nothing and answers 0 characters. */
unsigned int FormatMessageW(unsigned int flags, const void *source, unsigned int messageId, unsigned int languageId,
                            void *buffer, unsigned int size, void *arguments)
{
    (void)flags; (void)source; (void)messageId; (void)languageId; (void)buffer; (void)size; (void)arguments;
    return 0;
}
