/* Stand-in for defjamicon-cutscene.exe, the game itself: a host program that these machines lack
 * and that is not rebuilt. It writes every argument it got, one a line, to arguments.txt in its
 * working folder, then keeps running until it is ended, as the game would.
 * Build: gcc -o defjamicon-cutscene.exe defjamicon-cutscene.c */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv) {
  /* The list is written whole under another name first, so a reader never sees half of it. */
  FILE *file = fopen("arguments.txt.part", "w");
  if (!file) return 1;
  for (int index = 1; index < argc; ++index) fprintf(file, "%s\n", argv[index]);
  if (fclose(file) != 0 || rename("arguments.txt.part", "arguments.txt") != 0) return 1;
  for (;;) pause();
}
