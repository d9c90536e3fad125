// Jellyfin Web VR: a VR play button over the web client's player, so a Meta Quest 3 plays
// VR180/VR360 video in WebXR. Plain browser JavaScript with no dependencies; the server plugin
// injects it into index.html with defer.
(function () {
    'use strict';

    var VERTEX = 'attribute vec2 corner; varying vec2 ndc;\n' +
        'void main() { ndc = corner; gl_Position = vec4(corner, 0.0, 1.0); }';
    // Each pixel looks along its ray from the eye onto a sphere around the viewer, seen from
    // inside: longitude and latitude pick the point of the frame, within this eye's part of it.
    // The longitude spans the front half for VR180 (black behind) and the whole way round for VR360.
    var FRAGMENT = 'precision highp float;\n' +
        'uniform sampler2D frame; uniform mat4 pose; uniform vec4 lens; uniform vec4 part; uniform float span;\n' +
        'varying vec2 ndc;\n' +
        'void main() {\n' +
        '  vec3 ray = normalize((pose * vec4((ndc.x + lens.z) / lens.x, (ndc.y + lens.w) / lens.y, -1.0, 0.0)).xyz);\n' +
        '  float u = atan(ray.x, -ray.z) / span + 0.5;\n' +
        '  if (u < 0.0 || u > 1.0) { gl_FragColor = vec4(0.0, 0.0, 0.0, 1.0); return; }\n' +
        '  gl_FragColor = texture2D(frame, part.xy + vec2(u, 0.5 - asin(ray.y) / 3.14159265) * part.zw);\n' +
        '}';

    var session = null;
    var bar = document.createElement('div');
    var note = document.createElement('span');
    bar.className = 'jfvr-buttons';
    bar.style.cssText = 'position:fixed;top:1em;right:1em;z-index:100000;gap:.5em;align-items:center';
    note.style.cssText = 'color:#fff;background:#000;padding:0 .3em';
    ['VR180', 'VR360'].forEach(function (mode) {
        var button = document.createElement('button');
        button.type = 'button';
        button.textContent = mode;
        button.addEventListener('click', function () {
            play(mode === 'VR180').catch(function (error) {
                note.textContent = 'VR failed: ' + error.message;
                if (session) {
                    session.end();
                }
            });
        });
        bar.appendChild(button);
    });
    bar.appendChild(note);
    document.body.appendChild(bar);

    // The client is a single-page app: the buttons show while a player's video is on the page.
    function watch() {
        bar.style.display = document.querySelector('video') ? 'flex' : 'none';
    }

    new MutationObserver(watch).observe(document.body, { childList: true, subtree: true });
    watch();

    async function play(vr180) {
        var video = document.querySelector('video');
        if (session || !video) {
            return;
        }

        note.textContent = '';
        if (!navigator.xr || !(await navigator.xr.isSessionSupported('immersive-vr'))) {
            note.textContent = 'This browser has no immersive VR.';
            return;
        }

        session = await navigator.xr.requestSession('immersive-vr');
        // The headset's own exit ends the session: drawing stops and the buttons work again.
        session.addEventListener('end', function () {
            session = null;
            gl.deleteTexture(texture);
            gl.deleteBuffer(buffer);
            gl.deleteProgram(program);
        });
        var gl = document.createElement('canvas').getContext('webgl', { xrCompatible: true });
        var program = gl.createProgram();
        [[gl.VERTEX_SHADER, VERTEX], [gl.FRAGMENT_SHADER, FRAGMENT]].forEach(function (source) {
            var shader = gl.createShader(source[0]);
            gl.shaderSource(shader, source[1]);
            gl.compileShader(shader);
            gl.attachShader(program, shader);
        });
        gl.bindAttribLocation(program, 0, 'corner');
        gl.linkProgram(program);
        gl.useProgram(program);
        var buffer = gl.createBuffer();
        gl.bindBuffer(gl.ARRAY_BUFFER, buffer);
        gl.bufferData(gl.ARRAY_BUFFER, new Float32Array([-1, -1, 1, -1, -1, 1, 1, 1]), gl.STATIC_DRAW);
        gl.enableVertexAttribArray(0);
        gl.vertexAttribPointer(0, 2, gl.FLOAT, false, 0, 0);
        var texture = gl.createTexture();
        gl.bindTexture(gl.TEXTURE_2D, texture);
        gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_MIN_FILTER, gl.LINEAR);
        gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_S, gl.CLAMP_TO_EDGE);
        gl.texParameteri(gl.TEXTURE_2D, gl.TEXTURE_WRAP_T, gl.CLAMP_TO_EDGE);
        var uniform = {};
        ['pose', 'lens', 'part', 'span'].forEach(function (name) {
            uniform[name] = gl.getUniformLocation(program, name);
        });
        gl.uniform1f(uniform.span, vr180 ? Math.PI : 2 * Math.PI);

        var layer = new XRWebGLLayer(session, gl);
        session.updateRenderState({ baseLayer: layer });
        var space = await session.requestReferenceSpace('local');

        session.requestAnimationFrame(function draw(time, frame) {
            frame.session.requestAnimationFrame(draw);
            var viewer = frame.getViewerPose(space);
            gl.bindFramebuffer(gl.FRAMEBUFFER, layer.framebuffer);
            if (!viewer || video.readyState < 2) {
                return;
            }

            gl.texImage2D(gl.TEXTURE_2D, 0, gl.RGBA, gl.RGBA, gl.UNSIGNED_BYTE, video);
            // Stereo follows the frame's shape: wide VR180 is side by side, tall VR360 top and bottom.
            var aspect = video.videoWidth / video.videoHeight;
            var sideBySide = vr180 && aspect >= 1.5;
            var topBottom = !vr180 && aspect < 1.5;
            viewer.views.forEach(function (view) {
                var viewport = layer.getViewport(view);
                var projection = view.projectionMatrix;
                var right = view.eye === 'right';
                gl.viewport(viewport.x, viewport.y, viewport.width, viewport.height);
                gl.uniformMatrix4fv(uniform.pose, false, view.transform.matrix);
                gl.uniform4f(uniform.lens, projection[0], projection[5], projection[8], projection[9]);
                gl.uniform4f(uniform.part, sideBySide && right ? 0.5 : 0, topBottom && right ? 0.5 : 0,
                    sideBySide ? 0.5 : 1, topBottom ? 0.5 : 1);
                gl.drawArrays(gl.TRIANGLE_STRIP, 0, 4);
            });
        });
    }
})();
