/*
 * Stand-in for the PRM installation's LibPRMCrypt.dll, which can't be had here.
 * It decodes nothing: PRMC_DecryptPasswordDBUser hands its input on unchanged.
 * Built with gcc to libLibPRMCrypt.so, which Mono loads for DllImport("LibPRMCrypt.dll").
 */
#include <string.h>

/* Copies input into output (the input's length plus the terminator); returns 0. */
int PRMC_DecryptPasswordDBUser(const char *input, char *output)
{
  strcpy(output, input);
  return (0);
}
