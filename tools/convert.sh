#!/bin/sh
# Converts the audio files given to .ogg (Vorbis) beside them, for playlist.json. Needs ffmpeg.
for f in "$@"; do ffmpeg -i "$f" -c:a libvorbis -q:a 6 "${f%.*}.ogg"; done
