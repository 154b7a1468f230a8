"""Kokoro voice server for Minotra's KokoroEngine (the desktop app writes it out and runs it).

Started as: python neutts_kokoro_server.py <kokoro-v1.0.onnx> <voices-v1.0.bin> <custom voice dir>
It prints "ready" once the model is loaded, then reads one JSON request a line on stdin,
{"text", "voice", "rate", "mood"}, and answers each with one line: "@@ " and a JSON object,
{"wav_base64": a 16-bit mono WAV} or {"error": why}. It ends when stdin closes.
Kokoro has no recorded voices, so the custom voice folder and the mood are not used.
"""
import base64
import io
import json
import sys

import numpy as np
import onnxruntime as ort
import soundfile as sf
from huggingface_hub import hf_hub_download
from kokoro import KPipeline

SAMPLE_RATE = 24000
PREFIX = "@@ "


def main():
    out = sys.stdout
    sys.stdout = sys.stderr  # library chatter must not reach the answer pipe
    session = ort.InferenceSession(sys.argv[1], providers=["CPUExecutionProvider"])
    voices = np.load(sys.argv[2])
    with open(hf_hub_download("hexgrad/Kokoro-82M", "config.json"), encoding="utf-8") as f:
        vocab = json.load(f)["vocab"]
    token_input = "input_ids" if "input_ids" in [i.name for i in session.get_inputs()] else "tokens"
    phonemizers = {}

    def speak(text, voice, rate):
        pack = voices[voice]
        lang = voice[0] if voice[:1] in ("a", "b") else "a"  # American or British English
        if lang not in phonemizers:
            phonemizers[lang] = KPipeline(lang_code=lang, model=False)
        chunks = []
        for result in phonemizers[lang](text):
            ids = [vocab[p] for p in result.phonemes if p in vocab][:510]
            if not ids:
                continue
            chunks.append(session.run(None, {
                token_input: np.array([[0, *ids, 0]], dtype=np.int64),
                "style": pack[len(ids)].astype(np.float32),
                "speed": np.array([rate], dtype=np.float32),
            })[0].reshape(-1))
        if not chunks:
            raise ValueError("nothing to say")
        buffer = io.BytesIO()
        sf.write(buffer, np.concatenate(chunks), SAMPLE_RATE, format="WAV", subtype="PCM_16")
        return buffer.getvalue()

    out.write("ready\n")
    out.flush()
    for line in sys.stdin:
        if not line.strip():
            continue
        try:
            request = json.loads(line)
            wav = speak(request["text"], request["voice"], float(request.get("rate", 1.0)))
            answer = {"wav_base64": base64.b64encode(wav).decode("ascii")}
        except Exception as error:  # one failed phrase must not end the server
            answer = {"error": f"{type(error).__name__}: {error}"}
        out.write(PREFIX + json.dumps(answer) + "\n")
        out.flush()


if __name__ == "__main__":
    main()
