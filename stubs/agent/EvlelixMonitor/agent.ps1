# Stand-in installed agent script: the program reads only its version line.
$agentVersion = '2.14.3'
