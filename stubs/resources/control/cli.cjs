// Stand-in for the Karaoke Booth app's command-line script: prints the arguments it was given,
// one a line.
for (const argument of process.argv.slice(2)) console.log(argument);
