"""Pocket TTS voice server for Minotra's KokoroEngine (the desktop app writes it out and runs it).

Started as: python pocket_server.py <custom voice dir>
It prints "ready" once the model is loaded, then reads one JSON request a line on stdin,
{"text", "voice", "rate", "mood"}, and answers each with one line: "@@ " and a JSON object,
{"wav_base64": a 16-bit mono WAV} or {"error": why}. It ends when stdin closes.
The "developer" voice is cloned from a recorded clip, "<mood>.wav" (else "normal.wav"), looked
for in the custom voice folder and then in the stock folder $NEUTTS_SERE_HOME/developer; the clip
is cleaned of background noise first. Any other voice is one of Pocket TTS's own, by name.
Pocket reads at one speed, so the rate is not used.
"""
import base64
import io
import json
import os
import sys
import tempfile
import wave

import numpy as np
from logmmse import logmmse_from_file
from pocket_tts import TTSModel

PREFIX = "@@ "
DEVELOPER = "developer"


def main():
    out = sys.stdout
    sys.stdout = sys.stderr  # library chatter must not reach the answer pipe
    folders = [sys.argv[1], os.path.join(os.environ.get("NEUTTS_SERE_HOME", ""), DEVELOPER)]
    model = TTSModel.load_model()
    states = {}

    def prompt(voice, mood):
        if voice != DEVELOPER:
            return voice
        for folder in folders:
            for name in dict.fromkeys([(mood or "normal").lower(), "normal"]):
                clip = os.path.join(folder, name + ".wav")
                if os.path.isfile(clip):
                    return clip
        raise ValueError("no recorded clip for the developer voice")

    def state(key):
        if key not in states:
            source = key
            if os.path.isfile(key):
                handle, source = tempfile.mkstemp(prefix="minotra-pocket-", suffix=".wav")
                os.close(handle)
                logmmse_from_file(key, output_file=source)
            states[key] = model.get_state_for_audio_prompt(source)
        return states[key]

    def speak(text, voice, mood):
        audio = model.generate_audio(state(prompt(voice, mood)), text).numpy().reshape(-1)
        buffer = io.BytesIO()
        with wave.open(buffer, "wb") as w:
            w.setnchannels(1)
            w.setsampwidth(2)
            w.setframerate(model.sample_rate)
            w.writeframes((np.clip(audio, -1.0, 1.0) * 32767).astype("<i2").tobytes())
        return buffer.getvalue()

    out.write("ready\n")
    out.flush()
    for line in sys.stdin:
        if not line.strip():
            continue
        try:
            request = json.loads(line)
            wav = speak(request["text"], request["voice"], request.get("mood", ""))
            answer = {"wav_base64": base64.b64encode(wav).decode("ascii")}
        except Exception as error:  # one failed phrase must not end the server
            answer = {"error": f"{type(error).__name__}: {error}"}
        out.write(PREFIX + json.dumps(answer) + "\n")
        out.flush()


if __name__ == "__main__":
    main()
